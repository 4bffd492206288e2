// Stand-in for the Unity editor's build settings (UnityEditor): present only where the editor
// would be, the tests, so BaseCore reads the editor's build target as it does in the editor.
namespace UnityEditor
{
    public enum BuildTarget { StandaloneLinux64 }

    public static class EditorUserBuildSettings
    {
        public static BuildTarget activeBuildTarget { get { return BuildTarget.StandaloneLinux64; } }
    }
}

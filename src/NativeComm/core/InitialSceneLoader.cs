using System.Collections.Generic;

namespace NativeComm.core {
    /// <summary>
    /// The game's answer to initCore's scene-loader callback: the bundle to load during init and
    /// the asset bundle defaults.
    /// </summary>
    public class InitialSceneLoader {
        public string variant;
        public string lang;
        public string country;
        public string assetBundle;
        public List<string> ignoreDependencyBundles;
    }
}

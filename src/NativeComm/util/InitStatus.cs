namespace NativeComm.util {
    /// <summary>
    /// Game-services init requests; GCore passes WILL_INIT to setShouldInitGameServices.
    /// </summary>
    public static class InitStatus {
        public const int WILL_INIT = 1;
    }
}

namespace NativeComm.util {
    /// <summary>
    /// What the device is, as the native side reports it during initCore.
    /// </summary>
    public class PlatformCapabilities {
        public readonly bool isTV;
        public readonly bool isWatch;
        public readonly bool isTablet;
        public readonly bool hasFacebook;
        public readonly bool facebookIsDiverted;

        public PlatformCapabilities(bool isTV, bool isWatch, bool isTablet, bool hasFacebook, bool facebookIsDiverted) {
            this.isTV = isTV;
            this.isWatch = isWatch;
            this.isTablet = isTablet;
            this.hasFacebook = hasFacebook;
            this.facebookIsDiverted = facebookIsDiverted;
        }
    }
}

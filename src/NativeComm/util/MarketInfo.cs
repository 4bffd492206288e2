using System.Collections.Generic;

namespace NativeComm.util {
    /// <summary>
    /// Which store page a request is about. The two ids depend on the type: (protocol, appId) for
    /// IOS and UWP, (fbId, fbNamespace) for FB_WEBGL, (androidId, tizenId) for TIZEN, and one
    /// package id for the Android stores.
    /// </summary>
    public class MarketInfo {
        public const int IOS = 1;
        public const int ANDROID_PLAY = 2;
        public const int ANDROID_AMAZON = 3;
        public const int ANDROID_SAMSUNG = 4;
        public const int UWP = 5;
        public const int FB_WEBGL = 6;
        public const int TIZEN = 7;

        private readonly int type;
        private readonly string firstId;
        private readonly string secondId;

        public MarketInfo(int type, string firstId, string secondId) {
            this.type = type;
            this.firstId = firstId;
            this.secondId = secondId;
        }

        public MarketInfo(int type, string id) : this(type, id, null) {
        }

        /// <summary>
        /// Writes the market keys into a request; they replace any key of the same name.
        /// </summary>
        public void export(Dictionary<string, object> data) {
            data["mt"] = type;
            data["ma"] = firstId;
            if (secondId != null) {
                data["mb"] = secondId;
            }
        }
    }
}

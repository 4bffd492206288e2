using System;
using System.Collections.Generic;
using System.Text.Json;
using Device;
using NativeComm.components;
using NativeComm.core;
using NativeComm.util;
using UnityEngine;
using WSA;
using WSA.util;

namespace NativeComm {
    /// <summary>
    /// The bridge between the components and the platform's native side. Commands go out through
    /// the platform's bridge; replies come back through onNativeMessage and reach their component
    /// on the main thread.
    /// </summary>
    public class NComm : NCommInterface {
        public enum Platform { OSX, ThirdParty, iOS, Android, WSA, Tizen, Other, EDITOR }

        public const int GAMELIB = 1;
        public const int ADS = 2;
        public const int STORE = 3;
        public const int MISC = 4;
        public const int SOCIAL = 5;
        public const int NETWORK = 6;

        // Platform variants, as Misc.getPlatformVariant reports them.
        public const int ANDROID_PLAY = Misc.PLATFORM_VARIANT_PLAY;
        public const int ANDROID_AMAZON = Misc.PLATFORM_VARIANT_AMAZON;
        public const int THIRD_PARTY_FB_WEBGL = Misc.PLATFORM_VARIANT_FACEBOOK;
        public const int ANDROID_SAMSUNG = Misc.PLATFORM_VARIANT_SAMSUNG;
        public const int ANDROID_AMAZON_FIRE_TV = 6;
        public const int THIRD_PARTY_TIZEN_SAMSUNG = 7;

        // The Java class of the Android native side
        private const string ANDROID_CLASS = "nativecomm.NComm";

        private static NComm instance;

        private readonly Platform platform;
        private readonly Dictionary<int, BaseComp> components = new Dictionary<int, BaseComp>();
        private WSAStub wsa;
        private DeviceStub device;

        private NComm(Platform platform) {
            this.platform = platform;
            switch (platform) {
                case Platform.WSA:
                    wsa = new WSAStub(this);
                    break;
                case Platform.OSX:
                    OSXNativeComm.initOSXListener((msg) => onNativeMessage(BaseComp.getIntKey(msg, "c"), BaseComp.getIntKey(msg, "m"),
                        BaseComp.getIntKey(msg, "r"), BaseComp.getIntKey(msg, "a1"), BaseComp.getIntKey(msg, "a2"), (Dictionary<string, object>) msg["d"]));
                    break;
                case Platform.Other:
                    device = new DeviceStub(this);
                    break;
            }
        }

        public static void initInstance(Platform platform) {
            instance = new NComm(platform);
        }

        public static NComm getInstance() {
            return instance;
        }

        /// <summary>
        /// Each component is created once; ids this class does not know go to the game's core.
        /// </summary>
        public BaseComp getComponent(int componentId, BaseCore core) {
            BaseComp comp;
            if (!components.TryGetValue(componentId, out comp)) {
                switch (componentId) {
                    case GAMELIB:
                        comp = new GameLib(componentId, this);
                        break;
                    case ADS:
                        comp = new Ads(componentId, this);
                        break;
                    case STORE:
                        comp = new Store(componentId, this);
                        break;
                    case MISC:
                        comp = new Misc(componentId, this);
                        break;
                    case SOCIAL:
                        comp = new Social(componentId, this);
                        break;
                    case NETWORK:
                        comp = new Network(componentId, this);
                        break;
                    default:
                        comp = core.getCustomComponent(componentId, this);
                        break;
                }
                components[componentId] = comp;
            }
            return comp;
        }

        public void send(int component, int command, int reqId, int arg1, int arg2, Dictionary<string, object> data) {
            switch (platform) {
                case Platform.WSA:
                    wsa.onHandleCommand(component, command, reqId, arg1, arg2, data);
                    break;
                case Platform.Android:
                    Type javaClass = Type.GetType("UnityEngine.AndroidJavaClass, UnityEngine");
                    AndroidNativeComm.getCallStaticMethod(javaClass).Invoke(Activator.CreateInstance(javaClass, ANDROID_CLASS),
                        new object[] { "send", new object[] { component, command, reqId, arg1, arg2, toJson(data) } });
                    break;
                case Platform.iOS:
                    iOSNativeComm.sendiOSCommand(component, command, reqId, arg1, arg2, toJson(data));
                    break;
                case Platform.OSX:
                    OSXNativeComm.sendOSXCommand(component, command, reqId, arg1, arg2, toJson(data));
                    break;
                case Platform.Tizen:
                    TizenNativeComm.sendTizenCommand(component, command, reqId, arg1, arg2, toJson(data));
                    break;
                case Platform.Other:
                    device.onHandleCommand(component, command, reqId, arg1, arg2, data);
                    break;
                default:
                    Debug.Log("NComm: no native side on " + platform);
                    break;
            }
        }

        private static string toJson(Dictionary<string, object> data) {
            return data == null ? null : JsonSerializer.Serialize(data);
        }

        /// <summary>
        /// Native replies may arrive on any thread; the component handles them on the main thread.
        /// </summary>
        public void onNativeMessage(int component, int command, int reqId, int arg1, int arg2, Dictionary<string, object> data) {
            ThreadBehaviour.run(() => {
                BaseComp comp;
                if (components.TryGetValue(component, out comp) && comp != null) {
                    comp.handleCommand(command, reqId, arg1, arg2, data);
                }
            });
        }

        /// <summary>
        /// The native side follows the app's pause and resume itself; nothing is sent.
        /// </summary>
        public void setActiveState(bool state) {
        }

        public void onWWWRequest(string url, byte[] postData, Dictionary<string, string> headers, Action<byte[], string> onResult) {
            waitWWW(new WWW(url, postData, headers), onResult);
        }

        public void onWWWRequest(string url, WWWForm form, Action<byte[], string> onResult) {
            waitWWW(new WWW(url, form), onResult);
        }

        private void waitWWW(WWW www, Action<byte[], string> onResult) {
            if (!www.isDone) {
                ThreadBehaviour.waitForSeconds(0, () => waitWWW(www, onResult));
                return;
            }
            onResult(www.error == null ? www.bytes : null, www.error);
            www.Dispose();
        }
    }
}

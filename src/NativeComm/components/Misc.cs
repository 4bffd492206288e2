/*
 * Bridges game code to the native platform for alerts, toasts, notifications, asset loading,
 * rating, vibration, display info and Facebook features. Each outgoing call packs two ints and an
 * optional string-keyed dictionary. When a reply is expected, it first registers the caller's
 * delegate with addCallbacks and sends the returned request id along. Native replies enter
 * handleCommand, which picks a handler by response code; the handler fetches the delegate by
 * request id and invokes it with decoded values. Facebook traffic is multiplexed through one
 * command, with the inner command in arg1. Login state is cached in lastFBLoginData, and events
 * that arrive before their listener exists are parked in tmp fields until addFBLoginCB replays
 * them.
 */
using System;
using System.Collections.Generic;
using NativeComm.components.misc;
using NativeComm.util;

namespace NativeComm.components
{
    public class Misc : BaseComp
    {
        /// <summary>
        /// fbRequest turns ASKFOR, SEND and TURN into 1, 2 and 3 under key "y"; NONE sends no "y"
        /// key at all.
        /// </summary>
        public enum FB_REQ_TYPE {NONE, ASKFOR, SEND, TURN}
        /// <summary>
        /// fbRequest turns APP_NON_USERS and APP_USERS into 1 and 2 under key "f"; NONE omits the
        /// key.
        /// </summary>
        public enum FB_REQ_FILTER {NONE, APP_NON_USERS, APP_USERS}

        /// <summary>
        /// Public codes for callers to compare against; getPlatformVariant itself passes the
        /// reply's two ints through unchanged.
        /// </summary>
        public const int PLATFORM_VARIANT_NONE = 0;
        public const int PLATFORM_VARIANT_PLAY = 1;
        public const int PLATFORM_VARIANT_AMAZON = 2;
        public const int PLATFORM_VARIANT_APPWORLD = 3;
        public const int PLATFORM_VARIANT_FACEBOOK = 4;
        public const int PLATFORM_VARIANT_SAMSUNG = 5;

        /// <summary>
        /// Values for vibrate's vibrateType argument, which is sent under key "t".
        /// </summary>
        public const int VIBRATE_TYPE_LIGHT = 1;
        public const int VIBRATE_TYPE_MEDIUM = 2;
        public const int VIBRATE_TYPE_HEAVY = 3;
        public const int VIBRATE_TYPE_SELECTION = 4;
        public const int VIBRATE_TYPE_NOTIFICATION_ERROR = 5;
        public const int VIBRATE_TYPE_NOTIFICATION_SUCCESS = 6;
        public const int VIBRATE_TYPE_NOTIFICATION_WARNING = 7;

        // requests
        private const int MISC_UPGRADED = 1;
        /// <summary>
        /// Request codes go in the command slot of send and are numbered independently of the
        /// response codes below, so the same number can mean different things in each direction.
        /// </summary>
        private const int MISC_ALERT = 2;
        private const int MISC_GET_PLATFORM_VARIANT = 3;
        private const int MISC_PLATFORM_HARDWARE = 4;
        private const int MISC_TOAST = 5;
        private const int MISC_GET_PACKAGE_VERSION = 6;
        private const int MISC_OPEN_URL = 7;
        private const int MISC_SCHEDULE_NOTIFICATION = 8;
        private const int MISC_STOP_NOTIFICATION = 9;
        private const int MISC_LOAD_ASSET_DATA = 10;
        private const int MISC_LOAD_ON_DEMAND_ASSET = 11;
        private const int MISC_UNLOAD_ON_DEMAND_ASSET = 12;
        private const int MISC_FB_COMMAND = 13;
        private const int MISC_RATE_AVAILABLE = 14;
        private const int MISC_NATIVE_RATE = 15;
        private const int MISC_VIBRATE = 16;
        private const int MISC_CONNECTED_DISPLAY_INFO = 17;
        private const int MISC_ASK_NOTIFICATION_PERM = 18;


        // responses
        private const int R_MISC_UPGRADED = 1;
        /// <summary>
        /// Response codes read by handleCommand. An alert is requested as 2 but answered as 3, and
        /// R_MISC_ACTIVITY has no request of its own.
        /// </summary>
        private const int R_MISC_ACTIVITY = 2;
        private const int R_MISC_ALERT = 3;
        private const int R_MISC_GET_PLATFORM_VARIANT = 4;
        private const int R_MISC_PLATFORM_HARDWARE = 5;
        private const int R_MISC_GET_PACKAGE_VERSION = 6;
        private const int R_MISC_LOAD_ASSET_DATA = 7;
        private const int R_MISC_LOAD_ON_DEMAND_ASSET = 8;
        private const int R_MISC_FB_COMMAND = 9;
        private const int R_MISC_RATE_AVAILABLE = 10;
        private const int R_MISC_CONNECTED_DISPLAY_INFO = 11;


        // FB internal commands
        private const int FB_REQUEST = 1;
        /// <summary>
        /// Inner Facebook command numbers, carried in arg1 of MISC_FB_COMMAND in both directions;
        /// sendFB writes them and onFBCommand reads them back.
        /// </summary>
        private const int FB_INIT_LOGIN = 2;
        private const int FB_LOGIN = 3;
        private const int FB_SHARE = 4;
        private const int FB_LOGIN_ASK = 5;
        private const int FB_REQUEST_DATA = 6;
        private const int FB_REQUEST_DELETE = 7;
        private const int FB_REPORT_ACHIEVEMENT = 8;
        private const int FB_SET_SCORE = 9;
        private const int FB_REQUESTS_COMPLETED = 10;


        // members
        private Action<bool> activityCB;
        private int activityCalled = 0; // we use counter because client may create new activity while the old one is shutting down
        /// <summary>
        /// Progress delegates keyed by the same request id as their onFinished callback; the
        /// dictionary is created on first use and set back to null once it empties.
        /// </summary>
        private Dictionary<int, Action<int>> onDemandProgressCB;
        /// <summary>
        /// Latest login report, null until the first FB_INIT_LOGIN reply; every login, profile and
        /// permission check reads it.
        /// </summary>
        private FBLoginData lastFBLoginData;
        /// <summary>
        /// Null means addFBLoginCB has never run; the first call creates the list and sends
        /// FB_INIT_LOGIN. Login listeners only accumulate and are never removed.
        /// </summary>
        private List<Action<FBLoginData>> fbLoginCB;
        private Action askFBLoginCB;
        private Action<List<FBRequestData>> fbReqDataCB;
        private Action<string> fbReqCompletedCB;
        /// <summary>
        /// These three fields hold an event that came in before its listener was set. Only the
        /// latest event of each kind is kept, and addFBLoginCB delivers it once and clears it.
        /// </summary>
        private bool tmpAskLogin;
        private List<FBRequestData> tmpReqData;
        private string tmpReqCompleted;



        public Misc(int commId, NComm nComm) : base(commId, nComm)
        {
        }


        /// <summary>
        /// Takes the same path as a native FB_REQUESTS_COMPLETED event: it delivers at once if a
        /// listener exists, otherwise it overwrites any value already parked.
        /// </summary>
        public void internalReportFBRequestsCompleted(string requestsCompleted)
        {
            if (fbReqCompletedCB != null) {
                fbReqCompletedCB(requestsCompleted);
            }
            else {
                tmpReqCompleted = requestsCompleted;
            }
        }



        /// <summary>
        /// The delegate gets true when the first activity starts and false when the last one stops,
        /// as counted in handleCommand; setting it again replaces the previous one.
        /// </summary>
        public void setActivityCB(Action<bool> cb)
        {
            this.activityCB = cb;
        }


        /// <summary>
        /// The reply's arg1 equal to 1 becomes true for the callback.
        /// </summary>
        public void checkUpgraded(Action<bool> state)
        {
            int reqId = addCallbacks(state);
            send(MISC_UPGRADED, reqId);
        }


        /// <summary>
        /// Null button labels are left out of the payload instead of being sent as null. The
        /// callback receives true when the reply's arg1 is 1.
        /// </summary>
        public void showAlert(string title, string msg, string okBut, string cancelBut, Action<bool> okPressed)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["t"] = title;
            data["m"] = msg;
            if (okBut != null) {
                data["o"] = okBut;
            }
            if (cancelBut != null) {
                data["c"] = cancelBut;
            }

            int reqId = addCallbacks(okPressed);
            send(MISC_ALERT, reqId, data);
        }

        /// <summary>
        /// The callback receives the reply's arg1 and arg2 exactly as sent.
        /// </summary>
        public void getPlatformVariant(Action<int, int> cb)
        {
            int reqId = addCallbacks(cb);
            send(MISC_GET_PLATFORM_VARIANT, reqId);
        }

        /// <summary>
        /// The reply is turned into a PlatformCapabilities object by onPlatformHardware.
        /// </summary>
        public void getPlatformHardware(Action<PlatformCapabilities> cb)
        {
            int reqId = addCallbacks(cb);
            send(MISC_PLATFORM_HARDWARE, reqId);
        }

        /// <summary>
        /// Sends request id 0 without registering a callback, so the caller gets no result.
        /// </summary>
        public void showToast(string t)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["t"] = t;
            send(MISC_TOAST, 0, data);
        }

        /// <summary>
        /// The callback receives the "v" string from the reply, or null if it is absent.
        /// </summary>
        public void getPackageVersion(Action<string> cb)
        {
            int reqId = addCallbacks(cb);
            send(MISC_GET_PACKAGE_VERSION, reqId);
        }

        /// <summary>
        /// Sends request id 0 without registering a callback.
        /// </summary>
        public void openUrl(string url)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["u"] = url;
            send(MISC_OPEN_URL, 0, data);
        }

        /// <summary>
        /// Both timings travel as the int arguments rather than in the dictionary. The optional
        /// param is left out when null.
        /// </summary>
        public void scheduleNotification(string title, string desc, string param, int startAfterInSeconds, int repeatInSeconds)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["t"] = title;
            data["d"] = desc;
            if (param != null) {
                data["p"] = param;
            }
            send(MISC_SCHEDULE_NOTIFICATION, 0, startAfterInSeconds, repeatInSeconds, data);
        }

        /// <summary>
        /// Carries no data, so there is no way to pick a specific notification.
        /// </summary>
        public void stopNotification()
        {
            send(MISC_STOP_NOTIFICATION, 0);
        }

        /// <summary>
        /// isText goes as arg1 (1 or 0) and is echoed back in the reply, where it decides whether
        /// onLoadAssetData base64-decodes the payload.
        /// </summary>
        public void loadAssetData(string name, bool isText, Action<object> cb)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["n"] = name;

            int reqId = addCallbacks(cb);
            send(MISC_LOAD_ASSET_DATA, reqId, isText ? 1 : 0, 0, data);
        }

        /// <summary>
        /// onFinished is registered via addCallbacks, while progress is kept separately under the
        /// same request id. Progress replies can then arrive repeatedly before the final one, and
        /// onDemandProgress finds them there.
        /// </summary>
        public void loadOnDemandAsset(string tag, bool isPatch, Action<int> progress, Action<string, string> onFinished)
        {
            // Warning: never fires onFinished if cancelled!
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["t"] = tag;

            int reqId = addCallbacks(onFinished);
            if (progress != null) {
                if (onDemandProgressCB == null) {
                    onDemandProgressCB = new Dictionary<int, Action<int>>();
                }
                onDemandProgressCB[reqId] = progress;
            }
            send(MISC_LOAD_ON_DEMAND_ASSET, reqId, isPatch ? 1 : 0, 0, data);
        }

        /// <summary>
        /// Sends request id 0 and no callback; isPatch is encoded as 1 or 0 in arg1, the same as
        /// when loading.
        /// </summary>
        public void unloadOnDemandAsset(string tag, bool isPatch)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["t"] = tag;
            send(MISC_UNLOAD_ON_DEMAND_ASSET, 0, isPatch ? 1 : 0, 0, data);
        }

        /// <summary>
        /// Each optional listener replaces the previous one of its kind and at once receives any
        /// parked event. Login listeners are appended instead. Example: listener A is added first,
        /// so FB_INIT_LOGIN is sent and A gets the reply. A later listener B gets the cached
        /// lastFBLoginData right away, and no second init is sent.
        /// </summary>
        public void addFBLoginCB(Action<FBLoginData> cb, Action askFBLoginCB = null, Action<List<NativeComm.components.misc.FBRequestData>> fbReqDataCB = null, Action<string> fbReqCompletedCB = null)
        {
            if (askFBLoginCB != null) {
                this.askFBLoginCB = askFBLoginCB;
                if (tmpAskLogin) {
                    askFBLoginCB();
                    tmpAskLogin = false;
                }
            }
            if (fbReqDataCB != null) {
                this.fbReqDataCB = fbReqDataCB;
                if (tmpReqData != null) {
                    fbReqDataCB(tmpReqData);
                    tmpReqData = null;
                }
            }
            if (fbReqCompletedCB != null) {
                this.fbReqCompletedCB = fbReqCompletedCB;
                if (tmpReqCompleted != null) {
                    fbReqCompletedCB(tmpReqCompleted);
                    tmpReqCompleted = null;
                }
            }

            // This is decided before the null check on cb, so a first call with a null cb still
            // starts login initialisation.
            bool isFirst = false;
            if (fbLoginCB == null) {
                fbLoginCB = new List<Action<FBLoginData>>();
                isFirst = true;
            }
            if (cb != null) {
                fbLoginCB.Add(cb);
            }

            // Replaying the cached report means listeners added after the report still receive it
            // once.
            if (lastFBLoginData != null && cb != null) {
                cb(lastFBLoginData);
            }
            if (isFirst) {
                sendFB(0, FB_INIT_LOGIN, 0);
            }
        }

        /// <summary>
        /// The two permissions are mutually exclusive and the check throws before anything is sent.
        /// FB_LOGIN with arg 1 logs in; fbLogout uses arg 2 on the same command.
        /// </summary>
        public void fbLogin(bool needsFriendsPerm, bool needsPublishPerm)
        {
            if (needsFriendsPerm && needsPublishPerm) {
                throw new Exception("Can't login with both needsFriendsPerm and needsPublishPerm");
            }
            Dictionary<string, object> data = new Dictionary<string, object>(2);
            if (needsFriendsPerm) {
                data["f"] = 1;
            }
            if (needsPublishPerm) {
                data["p"] = 1;
            }
            sendFB(0, FB_LOGIN, 1, data);
        }

        /// <summary>
        /// Sends only when the cache says logged in and does not clear lastFBLoginData, so
        /// isFBLoggedIn keeps reporting the cached state until a new FB_INIT_LOGIN report replaces
        /// it.
        /// </summary>
        public void fbLogout()
        {
            if (lastFBLoginData != null && lastFBLoginData.isLoginOK()) {
                sendFB(0, FB_LOGIN, 2);
            }
        }

        /// <summary>
        /// Reads only the cached report. For example, with a successful login that lacks publish
        /// permission, (false, false) returns true but (false, true) returns false. Before any
        /// report, it returns false.
        /// </summary>
        public bool isFBLoggedIn(bool checkFriendsPerm, bool checkPublishPerm)
        {
            if (lastFBLoginData != null && lastFBLoginData.isLoginOK()) {
                if (checkFriendsPerm && !lastFBLoginData.hasFriendsPerm()) {
                    return false;
                }
                if (checkPublishPerm && !lastFBLoginData.hasPublishPerm()) {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null unless the cached report shows a successful login.
        /// </summary>
        public gamelib.UserInfo getFBUserProfile()
        {
            if (isFBLoggedIn(false, false)) {
                return new gamelib.UserInfo(lastFBLoginData.userId, lastFBLoginData.userName, lastFBLoginData.userPhoto);
            }
            return null;
        }

        /// <summary>
        /// Returns null unless logged in, even if the cached report carries an app id.
        /// </summary>
        public string getFBAppId()
        {
            if (isFBLoggedIn(false, false)) {
                return lastFBLoginData.appId;
            }
            return null;
        }

        /// <summary>
        /// A url takes precedence, and the three Open Graph fields are used only when url is null
        /// and all three are set. An invalid combination throws before a callback is registered.
        /// </summary>
        public void fbShare(string url, string actionType, string openGraphObjectKey, string openGraphObjectId, Action<bool> cb)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            if (url != null) {
                data["u"] = url;
            }
            else if (actionType != null && openGraphObjectKey != null && openGraphObjectId != null) {
                data["a"] = actionType;
                data["k"] = openGraphObjectKey;
                data["o"] = openGraphObjectId;
            }
            else {
                throw new Exception("url or (actionType && openGraphObjectKey && openGraphObjectId) must be supplied");
            }

            int reqId = addCallbacks(cb);
            sendFB(reqId, FB_SHARE, 0, data);
        }

        /// <summary>
        /// Requires a login with friends permission. Without it, cb is called synchronously with an
        /// error message and nothing is sent.
        /// </summary>
        public void fbRequest(string title, FB_REQ_TYPE type, string message, string objectId, FB_REQ_FILTER filter,
                              List<string> recipients, string data, Action<string, List<string>, string> cb)
        {
            if (!isFBLoggedIn(true, false)) {
                cb(null, null, "Facebook requests are not available");
                return;
            }
            Dictionary<string, object> d = new Dictionary<string, object>();
            if (title != null) {
                d["t"] = title;
            }
            if (message != null) {
                d["m"] = message;
            }
            if (objectId != null) {
                d["o"] = objectId;
            }
            if (data != null) {
                d["d"] = data;
            }
            if (recipients != null) {
                d["l"] = recipients; // sending each friend ID to native
            }
            // Enum values without a case, such as NONE, add no key.
            switch(type) {
                case FB_REQ_TYPE.ASKFOR:
                    d["y"] = 1;
                    break;
                case FB_REQ_TYPE.SEND:
                    d["y"] = 2;
                    break;
                case FB_REQ_TYPE.TURN:
                    d["y"] = 3;
                    break;
            }
            switch(filter) {
                case FB_REQ_FILTER.APP_NON_USERS:
                    d["f"] = 1;
                    break;
                case FB_REQ_FILTER.APP_USERS:
                    d["f"] = 2;
                    break;
            }

            int reqId = addCallbacks(cb);
            sendFB(reqId, FB_REQUEST, 0, d);
        }

        /// <summary>
        /// Passes the list through unchanged, with no login check and no callback.
        /// </summary>
        public void fbDeleteRequests(List<object> requestIds)
        {
            Dictionary<string, object> data = new Dictionary<string, object>(1);
            data["l"] = requestIds;
            sendFB(0, FB_REQUEST_DELETE, 0, data);
        }

        /// <summary>
        /// Silently does nothing when the id is null or publish permission is missing.
        /// </summary>
        public void fbReportAchievement(string achievementId)
        {
            if (achievementId == null || !isFBLoggedIn(false, true)) {
                return;
            }
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["a"] = achievementId;
            sendFB(0, FB_REPORT_ACHIEVEMENT, 0, data);
        }

        /// <summary>
        /// The score travels in the int argument; negative scores and sessions without publish
        /// permission are dropped silently.
        /// </summary>
        public void fbSetScore(int score)
        {
            if (!isFBLoggedIn(false, true) || score < 0) {
                return;
            }
            sendFB(0, FB_SET_SCORE, score);
        }

        /// <summary>
        /// Wraps a Facebook command so that command becomes arg1 and arg becomes arg2 of
        /// MISC_FB_COMMAND, matching how handleCommand passes them to onFBCommand.
        /// </summary>
        private void sendFB(int reqId, int command, int arg, Dictionary<string, object> data = null)
        {
            send(MISC_FB_COMMAND, reqId, command, arg, data);
        }

        /// <summary>
        /// The callback gets three flags: available, native, and market, as decoded in
        /// onRateAvailable.
        /// </summary>
        public void isRateAvailable(Action<bool, bool, bool> cb)
        {
            int reqId = addCallbacks(cb);
            send(MISC_RATE_AVAILABLE, reqId);
        }

        /// <summary>
        /// MarketInfo writes its own fields into the payload; no reply is awaited.
        /// </summary>
        public void nativeRate(MarketInfo mi)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            mi.export(data);
            send(MISC_NATIVE_RATE, 0, data);
        }

        /// <summary>
        /// The duration with amplitude goes in arg1 and the amplitude value in arg2, while the
        /// plain duration and type go in the dictionary as "v" and "t".
        /// </summary>
        public void vibrate(int vibrateDurationWithAmplitude, int amplitudePer, int vibrateDurationNoAmplitude, int vibrateType)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["v"] = vibrateDurationNoAmplitude;
            data["t"] = vibrateType;
            send(MISC_VIBRATE, 0, vibrateDurationWithAmplitude, amplitudePer, data);
        }

        public void getConnectedDisplayInfo(Action<ConnectedDisplayInfo> cb)
        {
            int reqId = addCallbacks(cb);
            send(MISC_CONNECTED_DISPLAY_INFO, reqId);
        }

        public void askNotificationPermission()
        {
            send(MISC_ASK_NOTIFICATION_PERM, 0);
        }


        /// <summary>
        /// Response codes not listed fall through without effect.
        /// </summary>
        public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
        {
            switch (command) {
                case R_MISC_UPGRADED:
                    onUpgraded(arg1 == 1, reqId);
                    break;
                // The counter makes nested starts and stops report only the outer transitions.
                // Trace: start takes 0 to 1 and fires true, start takes 1 to 2, stop takes 2 to 1
                // silently, stop takes 1 to 0 and fires false, and an extra stop at 0 does
                // nothing.
                case R_MISC_ACTIVITY:
                    if (arg1 == 1) {
                        if (activityCalled == 0 && activityCB != null) {
                            activityCB(true);
                        }
                        activityCalled ++;
                    }
                    else {
                        if (activityCalled == 1 && activityCB != null) {
                            activityCB(false);
                        }
                        if (activityCalled > 0) {
                            activityCalled --;
                        }
                    }
                    break;
                case R_MISC_ALERT: {
                    Action<bool> callback = getCallback<Action<bool>>(reqId);
                    callback(arg1 == 1);
                    break;
                }
                case R_MISC_GET_PLATFORM_VARIANT: {
                    Action<int, int> callback = getCallback<Action<int, int>>(reqId);
                    callback(arg1, arg2);
                    break;
                }
                case R_MISC_PLATFORM_HARDWARE:
                    onPlatformHardware(reqId, arg1, arg2, data);
                    break;
                case R_MISC_GET_PACKAGE_VERSION:
                    onGetPackageVersion(data, reqId);
                    break;
                case R_MISC_LOAD_ASSET_DATA:
                    onLoadAssetData(data, reqId, arg1 == 1);
                    break;
                case R_MISC_LOAD_ON_DEMAND_ASSET:
                    onDemandProgress(data, reqId, arg1 == 1, arg2);
                    break;
                case R_MISC_FB_COMMAND:
                    onFBCommand(reqId, arg1, arg2, data);
                    break;
                case R_MISC_RATE_AVAILABLE:
                    onRateAvailable(reqId, (arg1 == 1), (arg2 == 1), data);
                    break;
                case R_MISC_CONNECTED_DISPLAY_INFO:
                    onConnectedDisplayInfo((arg1 == 1), reqId, data);
                    break;
            }
        }

        private void onUpgraded(bool state, int reqId)
        {
            Action<bool> callback = getCallback<Action<bool>>(reqId);
            callback(state);
        }

        private void onPlatformHardware(int reqId, int arg1, int arg2, Dictionary<string, object> data)
        {
            // Only the presence of each key counts, not its value. arg1 and arg2 fill the first
            // and third constructor arguments.
            bool isWatch = data != null && data.ContainsKey("w");
            bool hasFacebook = data != null && data.ContainsKey("f");
            bool facebookIsDiverted = data != null && data.ContainsKey("d");
            Action<PlatformCapabilities> callback = getCallback<Action<PlatformCapabilities>>(reqId);
            callback(new PlatformCapabilities((arg1 == 1), isWatch, (arg2 == 1), hasFacebook, facebookIsDiverted));
        }

        private void onGetPackageVersion(Dictionary<string, object> data, int reqId)
        {
            // A missing dictionary or missing "v" gives the callback null.
            string packageVersion = (data != null && data.ContainsKey("v")) ? (string)data["v"] : null;
            Action<string> callback = getCallback<Action<string>>(reqId);
            callback(packageVersion);
        }

        private void onLoadAssetData(Dictionary<string, object> data, int reqId, bool isText)
        {
            object assetData = null;
            if (data != null && data.ContainsKey("d")) {
                assetData = data["d"];
                // Binary payloads arrive as a base64 string and are decoded to byte[]; text and
                // non-string values pass through unchanged.
                if (!isText && assetData is string) {
                    assetData = Convert.FromBase64String((string)assetData);
                }
            }
            Action<object> callback = getCallback<Action<object>>(reqId);
            callback(assetData);
        }

        private void onDemandProgress(Dictionary<string, object> data, int reqId, bool isProgress, int progress)
        {
            // A progress reply returns early without touching onFinished. Only the final reply
            // removes the progress entry and then invokes onFinished.
            if (isProgress) {
                Action<int> cb;
                if (onDemandProgressCB != null && onDemandProgressCB.TryGetValue(reqId, out cb)) {
                    cb(progress);
                }
                return;
            }
            else {
                // warning: we are applying a memory leak here if the load was cancelled (due to unload -> download interrupt => no callback for completion, same as on ios)
                if (onDemandProgressCB != null) {
                    onDemandProgressCB.Remove(reqId);
                    if (onDemandProgressCB.Count == 0) {
                        onDemandProgressCB = null;
                    }
                }
            }

            // val is reused: it first holds the error, then gets overwritten by the path lookup.
            // TryGetValue sets it to null when a key is missing, so an empty dictionary yields a
            // null path and null error.
            object val = null;
            string error = null;
            if (data != null) {
                data.TryGetValue("e", out val); // error
                error = (string)val;
                data.TryGetValue("p", out val); // path
            }
            Action<string, string> onFinished = getCallback<Action<string, string>>(reqId);
            onFinished((string)val, error);
        }

        /// <summary>
        /// Inner commands not listed, such as FB_LOGIN or FB_SET_SCORE, are ignored here.
        /// </summary>
        private void onFBCommand(int reqId, int command, int arg, Dictionary<string, object> data)
        {
            switch (command) {
                case FB_REQUEST:
                    onFBRequest(reqId, (arg == 1), data);
                    break;
                case FB_INIT_LOGIN:
                    onFBInitLogin((arg == 1), data);
                    break;
                case FB_SHARE:
                    onFBShare(reqId, (arg == 1));
                    break;
                case FB_LOGIN_ASK:
                    onFBLoginAsk();
                    break;
                case FB_REQUEST_DATA:
                    onFBRequestData(data);
                    break;
                case FB_REQUESTS_COMPLETED:
                    onFBRequestsCompleted(data);
                    break;
            }
        }

        private void onFBInitLogin(bool status, Dictionary<string, object> data)
        {
            // Every login report, including failures, replaces the cached state and goes to all
            // registered listeners in order; with none yet, addFBLoginCB replays it.
            lastFBLoginData = new FBLoginData(status, data);
            if (fbLoginCB != null) {
                foreach (Action<FBLoginData> cb in fbLoginCB) {
                    cb(lastFBLoginData);
                }
            }
        }

        /// <summary>
        /// The callback gets true when the inner arg was 1.
        /// </summary>
        private void onFBShare(int reqId, bool isOK)
        {
            Action<bool> callback = getCallback<Action<bool>>(reqId);
            callback(isOK);
        }

        /// <summary>
        /// On success it reads the request id from "r" and converts the optional "l" list element
        /// by element to strings. On failure it passes only the "e" message, or null.
        /// </summary>
        private void onFBRequest(int reqId, bool isOK, Dictionary<string, object> data)
        {
            Action<string, List<string>, string> callback = getCallback<Action<string, List<string>, string>>(reqId);
            if (isOK) {
                string requestId = (string)data["r"];
                List<string> toFriendIds = null;
                if (data.ContainsKey("l")) {
                    List<object> toFriendIdsObj = (List<object>)data["l"];
                    if (toFriendIdsObj != null) {
                        toFriendIds = new List<string>(toFriendIdsObj.Count);
                        foreach (object fromFriendId in toFriendIdsObj) {
                            toFriendIds.Add((string)fromFriendId);
                        }
                    }
                }
                callback(requestId, toFriendIds, null);
            }
            else {
                callback(null, null, (data != null && data.ContainsKey("e")) ? (string)data["e"] : null);
            }
        }

        /// <summary>
        /// With no listener, only a flag is kept, so several asks before registration collapse into
        /// one replayed call.
        /// </summary>
        private void onFBLoginAsk()
        {
            if (askFBLoginCB != null) {
                askFBLoginCB();
            }
            else {
                tmpAskLogin = true;
            }
        }

        /// <summary>
        /// Each list entry is wrapped in FBRequestData. A list arriving before a listener replaces
        /// any earlier parked list.
        /// </summary>
        private void onFBRequestData(Dictionary<string, object> data)
        {
            List<object> reqsListObj = (List<object>)data["l"];
            List<FBRequestData> reqsList = new List<FBRequestData>(reqsListObj.Count);
            foreach (object requestObj in reqsListObj) {
                reqsList.Add(new FBRequestData((Dictionary<string, object>)requestObj));
            }

            if (fbReqDataCB != null) {
                fbReqDataCB(reqsList);
            }
            else {
                tmpReqData = reqsList;
            }
        }

        /// <summary>
        /// Delivered at once or parked, overwriting any earlier unparked id.
        /// </summary>
        private void onFBRequestsCompleted(Dictionary<string, object> data)
        {
            string fixedReq = (string)data["r"];
            if (fbReqCompletedCB != null) {
                fbReqCompletedCB(fixedReq);
            }
            else {
                tmpReqCompleted = fixedReq;
            }
        }

        /// <summary>
        /// isMarket is inverted from the key: it is true unless "m" is present, including when data
        /// is null.
        /// </summary>
        private void onRateAvailable(int reqId, bool isAvailable, bool isNative, Dictionary<string, object> data)
        {
            bool isMarket = data == null || !data.ContainsKey("m");
            Action<bool, bool, bool> callback = getCallback<Action<bool, bool, bool>>(reqId);
            callback(isAvailable, isNative, isMarket);
        }

        /// <summary>
        /// A failed reply gives the callback null instead of an empty info object.
        /// </summary>
        private void onConnectedDisplayInfo(bool status, int reqId, Dictionary<string, object> data)
        {
            ConnectedDisplayInfo info = null;
            if (status) {
                info = new ConnectedDisplayInfo(data);
            }
            Action<ConnectedDisplayInfo> callback = getCallback<Action<ConnectedDisplayInfo>>(reqId);
            callback(info);
        }

    }
}

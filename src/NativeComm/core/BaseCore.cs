/*
 * Provides an abstract game-side layer over the NComm native bridge. It covers platform detection,
 * password-keyed local and cloud storages, rating prompts, Facebook login and requests, in-app
 * purchases, and game services login with achievements and leaderboards. The constructor picks the
 * platform, creates the NComm instance and registers the misc storage. initCore must then be
 * called once: it chains asynchronous queries for store API, hardware, variants, game library and
 * cloud storage availability, and display info before onCoreInited runs. The caller's init
 * callback fires only after game services login (when enabled), the first load of every cloud
 * storage and any initial asset bundle scene have all finished.
 */
using System;
using System.Collections.Generic;
using NativeComm.components.gamelib;
using NativeComm.components.misc;
using NativeComm.components.store;
using NativeComm.util;
using NativeComm.storage2;
using NativeComm.storage2.providers;
using NativeComm.assets;
using NativeComm.components;
using NativeComm.fb;
using UnityEngine;

namespace NativeComm.core {
    /// <summary>
    /// Subclasses plug in through the virtual hooks (resume/pause, cloud storage events, in-app
    /// results, game services events) and register storages through initStorage or
    /// initCloudStorage. Storages added after initCore starts are not part of the dictionary handed
    /// to Storage2.masterInit. They are also not counted when the core waits for initial cloud
    /// loads.
    /// </summary>
    public abstract class BaseCore {
        /// <summary>
        /// Returned by getGamesServiceType; None covers both "no game services" and
        /// platform/variant combinations that have no matching service.
        /// </summary>
        public enum GameService { None, Play, GameCenter, GameCircle, XBox, Facebook, Samsung };

        /// <summary>
        /// Kept in lastLoginStatus; only Signed counts as logged in, while Error lets
        /// canTryLoginOnLoginError decide whether a new authentication attempt is allowed.
        /// </summary>
        protected enum LoginStatus { Signed, NotSigned, Error };

        /// <summary>
        /// Name of the storage the constructor creates with a null password; it holds the rating
        /// keys and the initial games login flag.
        /// </summary>
        private const string MISC_STORAGE_NAME = "msk";
        
        private const string INAPP_ERROR_CONNECT = "Could not connect to server. Please try again later.";
        private const string INAPP_ERROR_NO_PRODUCTS = "Error retrieving products. Please try again later.";

        /// <summary>
        /// Once this key is true in the misc storage, checkInitialGamesServicesLogin returns false,
        /// so the automatic first login attempt happens at most once per stored state.
        /// </summary>
        private const string PREF_INITIAL_GAMES_LOGIN = "__intglog";

        /// <summary>
        /// Holds the package version string captured when the user was sent to rate; compared
        /// against the current version in isRateAvailable.
        /// </summary>
        private const string PREF_RATED_V = "__rtd_v";
        /// <summary>
        /// Holds DateTime.Now.ToBinary() from the moment of rating; 0 (the default read) means no
        /// rating was recorded.
        /// </summary>
        private const string PREF_RATED_T = "__rtd_t";
        /// <summary>
        /// With this value, a rating recorded 20 days ago keeps rating unavailable, while one
        /// recorded 21 or more days ago makes it available again.
        /// </summary>
        private const int RATE_MIN_TIME_DAYS = 21;

        /// <summary>
        /// Assigned only in the constructor from Application.platform, so it is fixed for the
        /// lifetime of the object.
        /// </summary>
        private NComm.Platform platform;
        private NComm nComm;

        /// <summary>
        /// Set at the very start of initCore, before any asynchronous step completes, so a second
        /// initCore call throws even while the first is still running.
        /// </summary>
        bool inCoreInit;

        /// <summary>
        /// Starts as NotSigned, so showScores/showAchievements called before any login event try
        /// authenticateUser instead of failing.
        /// </summary>
        private LoginStatus lastLoginStatus = LoginStatus.NotSigned;
        /// <summary>
        /// When true, the first NotSigned status triggers one automatic login attempt, gated by the
        /// persisted PREF_INITIAL_GAMES_LOGIN flag.
        /// </summary>
        private bool doInitialGamesServicesLogin = true;

        /// <summary>
        /// Leaderboard id waiting for authentication to finish; while it or tryShowAchievementsCB
        /// is non-null, new showScores/showAchievements calls are ignored.
        /// </summary>
        private string showLeaderboardId;
        /// <summary>
        /// Achievements callback waiting for authentication; it is called with false if login ends
        /// unsigned or in error.
        /// </summary>
        private Action<bool> tryShowAchievementsCB;

        private bool backActionEnabled = true;

        /// <summary>
        /// Guards initInAppCallback so the store listener is registered only once.
        /// </summary>
        bool hasInAppCallback;

        bool isStoreAPIAv;

        /// <summary>
        /// Filled during initCore's hardware step; isPlatformTV, isPlatformTablet, isPlatformWatch
        /// and the Facebook checks read it, so their answers are only meaningful after that step.
        /// </summary>
        private PlatformCapabilities pCap;
        bool isConsole;
        /// <summary>
        /// Store and games variants both come from getPlatformVariant during initCore and are
        /// compared against NComm variant constants.
        /// </summary>
        int storeVariant;
        int gamesVariant;

        /// <summary>
        /// Result of GameLib.isAvailable; hasGameServices also requires doInitGameServices to be
        /// set.
        /// </summary>
        bool hGameServices = false;

        /// <summary>
        /// Cache of the signed-in user's achievements keyed by id; null while not signed in, while
        /// loading, or after the user changes.
        /// </summary>
        private Dictionary<string, Achievement> achievements;
        /// <summary>
        /// User id the achievements cache belongs to; a different signed-in id forces a reload.
        /// </summary>
        private string achievementsUserId;

        private Action<NativeComm.components.gamelib.Achievement> reportAchievementCB;
        private Action<string> showScoresCB;
        private Action showAchievementsCB;

        /// <summary>
        /// Holds every storage, cloud ones included, so name uniqueness, onResume and masterInit
        /// cover both kinds.
        /// </summary>
        readonly Dictionary<string, Storage2> encStorage = new Dictionary<string, Storage2>(1);
        /// <summary>
        /// Only the cloud storages; its Count is how many initial cloud loads the core waits for.
        /// </summary>
        readonly Dictionary<string, CloudStorage2> cloudEncStorage = new Dictionary<string, CloudStorage2>(1);

        /// <summary>
        /// Set by setShouldInitGameServices; must be set before onCoreInited runs for game services
        /// login to be part of core init.
        /// </summary>
        private bool doInitGameServices;
        private int gameServicesPhotoSize;

        /// <summary>
        /// Core init callback parked while game services login or cloud storage initial loads are
        /// pending.
        /// </summary>
        private Action coreInitCallback;
        /// <summary>
        /// Once true, later initial-cloud-load events and login events no longer drive core init.
        /// </summary>
        private bool coreInitCallbackCalled;
        /// <summary>
        /// Count of cloud storages whose first load is still outstanding.
        /// </summary>
        private int checkInitialStorageLoadNum;

        private Action<bool> gamesServicesLoginStatusCB;

        /// <summary>
        /// Starts false so the constructor's setActiveState(true) actually runs onResume and
        /// forwards the state to NComm.
        /// </summary>
        private bool isLv;

        /// <summary>
        /// Non-null while a login/logout toggle is in flight; cleared and invoked by
        /// onGSLoginStatus or by the error branch of gamesServicesLogin.
        /// </summary>
        private Action toggleLoginCB;

        /// <summary>
        /// When set, showAlert routes alerts here instead of the native alert.
        /// </summary>
        private Action<string, string, byte[]> genericAlertCB;

        bool coreInited;
        /// <summary>
        /// Factory asked once in onCoreInited for the initial scene bundle request, then cleared.
        /// </summary>
        private Func<InitialSceneLoader> initialSceneLoaderCB;
        private Action<int, Exception> initialSceneLoaderProgress;
        /// <summary>
        /// Ensures the scene loader's variant, language and country are applied to the asset bundle
        /// manager only once.
        /// </summary>
        bool iSceneDefaultsSet;
        InitialSceneLoader iSceneLoader;
        /// <summary>
        /// Set when the initial scene bundle has loaded; callCoreInitCallback waits for it when a
        /// scene loader exists.
        /// </summary>
        bool iSceneDone;
        /// <summary>
        /// Core init callback parked until the initial scene bundle finishes loading.
        /// </summary>
        Action iSceneCoreCB;
        bool initialSceneIsLoading;

        AssetBundleManager assetBundleManager;

        /// <summary>
        /// Filled only on the Other platform, from the editor's active build target when the
        /// UnityEditor type can be found.
        /// </summary>
        private string editorTargetPlatform;

        /// <summary>
        /// True only after an availability check succeeded and before rate consumes it.
        /// </summary>
        bool rateAvailable;
        /// <summary>
        /// Set when the Misc component reports a native rating API; rate then uses nativeRate and
        /// stores no rating data.
        /// </summary>
        bool rateNative;
        /// <summary>
        /// Package version captured by the version-based check; saved by saveRateData and null if
        /// the one-time path was used.
        /// </summary>
        string rateVersion;

        /// <summary>
        /// Order matters: NComm.initInstance must run before getInstance, and nComm must exist
        /// before setActiveState forwards to it. onResume touches no storage here because
        /// coreInited is still false.
        /// </summary>
        protected BaseCore() {
            // Windows and WebGL players both map to ThirdParty, Apple TV maps to iOS, and any
            // runtime not listed, such as the editor, maps to Other.
            switch (Application.platform) {
                case RuntimePlatform.OSXPlayer:
                    platform = NComm.Platform.OSX;
                    break;
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WebGLPlayer:
                    platform = NComm.Platform.ThirdParty;
                    break;
                case RuntimePlatform.IPhonePlayer:
                case RuntimePlatform.tvOS:
                    platform = NComm.Platform.iOS;
                    break;
                case RuntimePlatform.Android:
                    platform = NComm.Platform.Android;
                    break;
                case RuntimePlatform.WSAPlayerARM:
                case RuntimePlatform.WSAPlayerX64:
                case RuntimePlatform.WSAPlayerX86:
                    platform = NComm.Platform.WSA;
                    break;
                case RuntimePlatform.TizenPlayer:
                    platform = NComm.Platform.Tizen;
                    break;
                default:
                    platform = NComm.Platform.Other;
                    break;
            }

            // isPlatformConsole uses this value on every platform except WSA, which asks
            // WSA.WSAStub instead.
            isConsole = UnityEngine.Application.isConsolePlatform;

            NComm.initInstance(platform);
            nComm = NComm.getInstance();

            ThreadBehaviour.init(this);

            setActiveState(true);

            // Create a base Storage with no password
            initStorage(MISC_STORAGE_NAME, null, false);
        }

        public ConnectedDisplayInfo getConnectedDisplayInfo() {
            return connectedDisplayInfo;
        }

        /// <summary>
        /// Goes through getAssetBundleManager, so the first call creates the manager.
        /// </summary>
        public string getQualityTag() {
            return getAssetBundleManager().getQualityTag();
        }

        public string getEditorTargetPlatform() {
            return editorTargetPlatform;
        }

        public bool isCoreInitialized() {
            return coreInited;
        }

        public void setReportAchievementCB(Action<NativeComm.components.gamelib.Achievement> reportAchievementCB) {
            this.reportAchievementCB = reportAchievementCB;
        }

        /// <summary>
        /// Forwards only achievements whose image can be loaded and only when a callback is
        /// registered; the NComm reference is attached before the achievement is handed out.
        /// </summary>
        protected virtual void onReportAchievement(NativeComm.components.gamelib.Achievement ach) {
            if (ach.canLoadImage()) {
                if (reportAchievementCB != null) {
                    ach.setNComm(nComm);
                    reportAchievementCB(ach);
                }
            }
        }

        /// <summary>
        /// Defaults to true; false for TV on iOS and Android, consoles on WSA, the Facebook WebGL
        /// store variant, and all of Tizen. It reads pCap and variants, so it depends on initCore's
        /// results.
        /// </summary>
        public virtual bool platformHasShareCapability() {
            switch (getPlatform()) {
                case NComm.Platform.OSX:
                    break;
                case NComm.Platform.iOS:
                    if (isPlatformTV()) {
                        return false;
                    }
                    break;
                case NComm.Platform.Android:
                    if (isPlatformTV()) {
                        return false;
                    }
                    break;
                case NComm.Platform.WSA:
                    if (isPlatformConsole()) {
                        return false;
                    }
                    break;
                case NComm.Platform.ThirdParty:
                    if (getStoreVariant() == NComm.THIRD_PARTY_FB_WEBGL) {
                        return false;
                    }
                    break;
                case NComm.Platform.Tizen:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Registers the storage in encStorage so masterInit and onResume reach it; a second
        /// storage with the same name throws.
        /// </summary>
        protected Storage2 initStorage(string name, String pass, bool isLegacyRW) {
            Storage2 st;
            if (this.encStorage.ContainsKey(name)) {
                throw new Exception ("Storage already exists: " + name);
            }
            this.encStorage [name] = st = new Storage2 (name, pass, isLegacyRW);
            return st;
        }

        /// <summary>
        /// The duplicate check uses encStorage, which holds local and cloud storages, so a cloud
        /// storage cannot share a name with a local one. The transaction-log variant only reports
        /// its initial load, while the plain variant also routes updates and conflicts to the
        /// virtual hooks.
        /// </summary>
        protected CloudStorage2 initCloudStorage(string name, String pass, bool useTransactionsLog, List<BaseStorageProvider> providers = null, bool isLegacyRW = false) {
            CloudStorage2 st;
            if (this.encStorage.ContainsKey(name)) {
                throw new Exception ("Cloud Storage already exists: " + name);
            }

            if (useTransactionsLog) {
                st = new CloudLogStorage2(name, pass, isLegacyRW, this, st2 => onInitialCloudStorageDataLoad(st2), providers);
            } else {
                st = new CloudStorage2(name, pass, isLegacyRW, this, (st2, userChanged) => onCloudStorageDataUpdated(st2, userChanged),
                                                  (st2, newData) => onCloudStorageHasConflict(st2, newData), st2 => onInitialCloudStorageDataLoad(st2), providers);
            }

            // Added to both dictionaries: encStorage for general lookup and resume,
            // cloudEncStorage for the initial-load countdown and user changes.
            this.encStorage [name] = st;
            this.cloudEncStorage [name] = st;

            return st;
        }

        /// <summary>
        /// Short-circuits only when an earlier check already found rating available; a false result
        /// is recomputed each call. Three paths exist: the native API decides, a once-only
        /// time-based check, or a check against the package version last rated.
        /// </summary>
        public void isRateAvailable(Action<bool> cb) {
            if (rateAvailable) {
                // isRateAvailable() called twice?
                cb (rateAvailable);
                return;
            }

            // The Misc component reports availability, whether a native API handles rating, and
            // whether a once-only rule applies.
            getMisc().isRateAvailable((isA, isN, isOneTime) => {
                // native API?
                if (isN) {
                    rateAvailable = isA;
                    rateNative = true;
                    cb (isA);
                } else {
                    // check by myself
                    Storage2 stor = getMiscStorage ();

                    // one time calls
                    if (isOneTime) {
                        checkOneTimeRateAvailable (cb, stor);
                    } else {
                        // read from package version (cross-platform app versions)
                        getMisc().getPackageVersion((v) => {
                            if (v != null) {
                                rateVersion = v;
                                String lastRatedVersion = (String) stor.get (PREF_RATED_V, null);
                                // Example: stored "1.2" and current "1.3" differ, so rating is
                                // available; a missing stored value is null and also differs from
                                // any non-null version.
                                if (v != lastRatedVersion) {
                                    // not rated for this version (or app is new)
                                    rateAvailable = true;
                                } else {
                                    rateAvailable = false;
                                }
                                cb (rateAvailable);
                            } else {
                                // fallback to one time rating
                                checkOneTimeRateAvailable (cb, stor);
                            }
                        });
                    }
                }
            });
        }

        /// <summary>
        /// A stored 0 means no rating recorded. Otherwise the stored binary timestamp is decoded
        /// with FromBinary, the counterpart of the ToBinary call in saveRateData, and compared with
        /// RATE_MIN_TIME_DAYS.
        /// </summary>
        void checkOneTimeRateAvailable(Action<bool> cb, Storage2 stor) {
            long ratedTicks = stor.get (PREF_RATED_T, 0L);
            // Example: a rating recorded 10 days ago gives TotalDays 10, below 21, so rating stays
            // unavailable.
            if (ratedTicks == 0 || (DateTime.Now - DateTime.FromBinary (ratedTicks)).TotalDays >= RATE_MIN_TIME_DAYS) {
                rateAvailable = true;
            } else {
                rateAvailable = false;
            }
            cb (rateAvailable);
        }

        /// <summary>
        /// Does nothing unless a prior check made rating available, and clears the flag first, so
        /// repeated calls open nothing until isRateAvailable succeeds again.
        /// </summary>
        protected void rate(MarketInfo mi) {
            if (rateAvailable) {
                rateAvailable = false;
                if (rateNative) {
                    getMisc().nativeRate (mi);
                } else {                    
                    // Non-native path: opens the store page without an embedded window or app
                    // launch, then persists the version and time so both checks see the rating.
                    getStore().openStorePage(mi, false, false);
                    saveRateData();
                }
            }
        }

        /// <summary>
        /// Writes both keys and commits in one go; rateVersion is written as is, including null
        /// when the one-time check was used.
        /// </summary>
        void saveRateData() {
            Storage2 stor = getMiscStorage ();
            stor.set (PREF_RATED_V, rateVersion);
            stor.set (PREF_RATED_T, DateTime.Now.ToBinary());
            stor.commit ();
        }

        /// <summary>
        /// Uses the dictionary indexer, so an unknown name throws KeyNotFoundException.
        /// </summary>
        protected Storage2 getStorage(string name) {
            return this.encStorage[name];
        }

        public bool isBackActionEnabled() {
            return backActionEnabled;
        }

        protected void setBackActionEnabled(bool enabled) {
            backActionEnabled = enabled;
        }

        protected bool isFBLoggedIn(bool checkFriendsPerm, bool checkPublishPerm) {
            return getMisc().isFBLoggedIn(checkFriendsPerm, checkPublishPerm);
        }

        public UserInfo getFBUserProfile() {
            return getMisc().getFBUserProfile();
        }

        /// <summary>
        /// Skips the login call when the requested permissions are already granted.
        /// </summary>
        protected void fbLogin(bool needsFriendsPerm, bool needsPublishPerm) {
            if (!isFBLoggedIn(needsFriendsPerm, needsPublishPerm)) {
                getMisc().fbLogin(needsFriendsPerm, needsPublishPerm);
            }
        }

        protected void fbLogout(bool needsFriendsPerm, bool needsPublishPerm) {
            getMisc().fbLogout();
        }

        /// <summary>
        /// When the friends permission is missing, a one-shot login hook is installed and login
        /// started; the hook is invoked from the listener registered in setFBLoginCB, so invites
        /// depend on that registration.
        /// </summary>
        public virtual void fbInvite(string title, string message, Action<bool, string> cb) {
            if (!isFBLoggedIn(true, false)) {
                fbInternalLoginCB = (state) => {
                    fbInternalLoginCB = null;
                    if (state) {
                        if (isFBLoggedIn(true, false)) {
                            // Retries the whole invite now that login succeeded; if the friends
                            // check passes the request goes out.
                            fbInvite(title, message, cb);
                        } else {
                            cb (false, "Please allow the Friends list permission in Facebook's login dialog");
                        }
                        return;
                    }
                    cb (false, null);
                };
                fbLogin(true, false);
                return;
            }
            // Targets non-users of the app; it counts as success only when a request id exists and
            // at least one recipient was chosen.
            getMisc().fbRequest(title, Misc.FB_REQ_TYPE.NONE, message, null, Misc.FB_REQ_FILTER.APP_NON_USERS, null, null, (reqId, recipients, error) => {
                if (reqId != null && recipients != null && recipients.Count > 0) {
                    cb (true, null);
                } else {
                    cb (false, null);
                }
            });
        }

        /// <summary>
        /// Fails immediately when not logged in instead of starting a login.
        /// </summary>
        public void fbShare(string url, Action<bool> cb) {
            if (!isFBLoggedIn(false, false)) {
                cb (false);
                return;
            }

            getMisc().fbShare(url, null, null, null, cb);
        }

        /// <summary>
        /// An achievement without a url reports failure without touching Facebook.
        /// </summary>
        public void fbShare(Achievement achievement, Action<bool> cb) {
            if (achievement.url == null) {
                cb (false);
            } else {
                fbShare(achievement.url, cb);
            }
            
        }

        /// <summary>
        /// One-shot hook for fbInvite's login; it clears itself before acting.
        /// </summary>
        Action<bool> fbInternalLoginCB;

        ConnectedDisplayInfo connectedDisplayInfo;

        Action<FBLoginData> fbLoginCB;
        bool fbLoginCBAdded;

        /// <summary>
        /// While true, ask-login events, request data and completed-request data are queued in the
        /// fields below instead of being handled.
        /// </summary>
        bool fbAskReqCallbackSuppressed;
        Action onFBAskLoginCB;
        List<FBRequestData> fbReqData;
        bool hasFBAskLogin;
        string fbReqCompletedData;

        /// <summary>
        /// Turning suppression off replays anything queued: the ask-login event first, then request
        /// data, then completed requests.
        /// </summary>
        protected void suppressFBAskLoginAndRequestData(bool suppress) {
            fbAskReqCallbackSuppressed = suppress;
            if (!suppress) {
                checkOnFBAskLogin();
                checkOnFBRequestData();
                checkOnFBRequestsCompletedData();
            }
        }

        protected bool isFBAskLoginAndRequestDataSuppressed() {
            return fbAskReqCallbackSuppressed;
        }

        /// <summary>
        /// Replays queued completed-request data once, then drops it.
        /// </summary>
        void checkOnFBRequestsCompletedData() {
            if (fbReqCompletedData != null) {
                onFBRequestsCompleted(fbReqCompletedData);
                fbReqCompletedData = null;
            }
        }

        /// <summary>
        /// The flag is cleared before the callback runs so a replay happens only once.
        /// </summary>
        void checkOnFBAskLogin() {
            if (hasFBAskLogin) {
                hasFBAskLogin = false;
                if (onFBAskLoginCB != null) {
                    onFBAskLoginCB();
                }
            }
        }

        /// <summary>
        /// Clears the queue after running it, so each queued batch is handled once.
        /// </summary>
        void checkOnFBRequestData() {
            if (fbReqData != null) {
                runFBRequestData(fbReqData);
            }
            fbReqData = null;
        }

        /// <summary>
        /// After the manager handles the batch, every request id in it is passed to
        /// fbDeleteRequests.
        /// </summary>
        void runFBRequestData(List<FBRequestData> reqData) {
            getFBRequestManager().handleRequestData(reqData);

            List<object> deleteData = new List<object>(reqData.Count);
            foreach (FBRequestData d in reqData) {
                deleteData.Add(d.reqId);
            }
            getMisc().fbDeleteRequests(deleteData);
        }

        void onFBRequestsCompleted(string requestsCompleted) {
            getFBRequestManager().handleRequestsCompleted(requestsCompleted);
        }

        FBRequestManager fbReqManager;
        /// <summary>
        /// Created lazily on first use and reused afterwards.
        /// </summary>
        protected FBRequestManager getFBRequestManager() {
            if (fbReqManager == null) {
                fbReqManager = new FBRequestManager(this, getMisc());
            }
            return fbReqManager;
        }

        /**
         * suppressReqCallbacks = true is prone to bugs as you should remember/know to unsuppress the request for this mechanism to work as intended
         */
        protected void setFBLoginCB(System.Action<FBLoginData> cb, Action onFBAskLoginCB, bool suppressReqCallbacks = false) {
            fbLoginCB = cb;
            this.onFBAskLoginCB = onFBAskLoginCB;
            if (!fbLoginCBAdded) {
                // When the backend is unavailable, cb gets a failed FBLoginData at once and
                // fbLoginCBAdded stays false, so a later call tries to register again.
                if (isFBBackendAvailable()) {
                    fbLoginCBAdded = true;
                    // Starts suppressed only when asked and an ask-login callback exists;
                    // suppressFBAskLoginAndRequestData(false) is then needed to release queued
                    // events.
                    if (suppressReqCallbacks && onFBAskLoginCB != null) {
                        // start with those suppressed!
                        fbAskReqCallbackSuppressed = true;
                    }
                    getMisc().addFBLoginCB((d) => {
                        if (fbLoginCB != null) {
                            fbLoginCB(d);
                        }

                        // A failed login drops any queued ask-login event and request data so they
                        // are not replayed later.
                        if (!d.isLoginOK()) {
                            hasFBAskLogin = false;
                            fbReqData = null;
                        }

                        if (fbInternalLoginCB != null) {
                            fbInternalLoginCB(d.isLoginOK());
                        }
                    }, () => {
                        // Ask-login event: deferred while suppressed, otherwise handled right
                        // away.
                        if (fbAskReqCallbackSuppressed) {
                            hasFBAskLogin = true;
                        } else {
                            hasFBAskLogin = false;
                            // This reads the method's parameter captured at first registration,
                            // while checkOnFBAskLogin reads the field set on each call.
                            if (onFBAskLoginCB != null) {
                                onFBAskLoginCB();
                            }
                        }
                    }, (reqData) => {
                        // A new batch of request data replaces any batch already queued.
                        if (fbAskReqCallbackSuppressed) {
                            fbReqData = reqData;
                        } else {
                            fbReqData = null;
                            runFBRequestData(reqData);
                        }
                    }, (requestsCompleted) => {
                        // Completed-request data is handled one second later, and suppression is
                        // checked again after the delay so late suppression still queues it.
                        if (fbAskReqCallbackSuppressed) {
                            fbReqCompletedData = requestsCompleted;
                        } else {
                            fbReqCompletedData = null;
                            // possible Android 4.1 bug? JSONObject parsing was crashing/hanging unity's app
                            ThreadBehaviour.waitForSeconds(1, () => {
                                if (fbAskReqCallbackSuppressed) {
                                    fbReqCompletedData = requestsCompleted;
                                } else {
                                    onFBRequestsCompleted(requestsCompleted);
                                }
                            });
                        }
                    });
                } else {
                    cb(new FBLoginData("Backend not available"));
                }
            }
        }

        public void setGenericAlertCB(Action<string, string, byte[]> genericAlertCB) {
            this.genericAlertCB = genericAlertCB;
        }

        /// <summary>
        /// Created lazily and registered with ThreadBehaviour as the asset bundle loader. Once an
        /// initial scene loader exists, its variant, language and country become the defaults,
        /// applied only once.
        /// </summary>
        public AssetBundleManager getAssetBundleManager() {
            if (assetBundleManager == null) {
                assetBundleManager = new AssetBundleManager(this);
                ThreadBehaviour.setAssetBundleLoader(assetBundleManager);
            }

            if (iSceneLoader != null && !iSceneDefaultsSet) {
                iSceneDefaultsSet = true;
                assetBundleManager.setDefaults(iSceneLoader.variant, iSceneLoader.lang, iSceneLoader.country);
            }
            return assetBundleManager;
        }

        /// <summary>
        /// Returns None unless hasGameServices is true. Apple platforms give GameCenter, WSA gives
        /// XBox and the Other platform gives Play. Android and ThirdParty depend on the variants
        /// read during initCore.
        /// </summary>
        public GameService getGamesServiceType() {
            if (hasGameServices()) {
                switch (getPlatform ()) {
                    case NComm.Platform.OSX:
                    case NComm.Platform.iOS:
                        return GameService.GameCenter;
                    case NComm.Platform.WSA:
                        return GameService.XBox;
                    case NComm.Platform.Android:
                        // Android: the Play games variant gives Play, the Amazon Fire TV variant
                        // gives GameCircle, and any other variant falls through to None.
                        if (getGamesVariant () == NComm.ANDROID_PLAY) {
                            return GameService.Play;
                        } else if (isVariantAmazon (gamesVariant)) {
                            return GameService.GameCircle;
                        }
                        break;
                    case NComm.Platform.ThirdParty:
                        switch (getStoreVariant ()) {
                            case NComm.THIRD_PARTY_FB_WEBGL:
                                return GameService.Facebook;
                            case NComm.THIRD_PARTY_TIZEN_SAMSUNG:
                                return GameService.Samsung;
                        }
                        break;

                    case NComm.Platform.Tizen:  // tizen achievements/leaderboards disabled due any supported features (like - local)
                        break;

                    case NComm.Platform.Other:
                        return GameService.Play;
                    default:
                        break;
                }
            }
            return GameService.None;
        }

        protected void setInitialGamesServicesLogin(bool initialLogin) {
            doInitialGamesServicesLogin = initialLogin;
        }

        /// <summary>
        /// Repeated calls with the same state do nothing; otherwise the resume/pause hook runs
        /// before NComm is told the new state.
        /// </summary>
        public void setActiveState(bool state) {
            if (isLv != state) {
                isLv = state;
                if (state) {
                    onResume();
                } else {
                    onPause();
                }
                nComm.setActiveState(state);
            }
        }

        public bool isLive() {
            return isLv;
        }

        public void wwwRequest(string url, byte[] postData, Dictionary<string, string> headers, Action<byte[], string> onResult) {
            nComm.onWWWRequest(url, postData, headers, onResult);
        }

        public void wwwRequest(string url, WWWForm form, Action<byte[], string> onResult) {
            nComm.onWWWRequest(url, form, onResult);
        }

        /// <summary>
        /// Storages are resumed only after core init has started, so the constructor's first resume
        /// leaves them alone.
        /// </summary>
        protected virtual void onResume() {
            if (coreInited) {
                foreach (Storage2 st in encStorage.Values) {
                    st.onResume();
                }
            }
        }

        protected virtual void onPause() {            
        }

        protected virtual void onCloudStorageDataUpdated(CloudStorage2 st, bool userChanged) {
        }

        protected virtual void onCloudStorageHasConflict(CloudStorage2 st, Dictionary<string, object> newData) {
        }

        protected Storage2 getMiscStorage() {
            return getStorage(MISC_STORAGE_NAME);
        }

        /// <summary>
        /// Counts down one per cloud storage's first load. Example: with two cloud storages the
        /// count starts at 2, the first load makes it 1 and the second makes it 0, which fires the
        /// core callback; events after that are ignored.
        /// </summary>
        void onInitialCloudStorageDataLoad(CloudStorage2 st) {
            if (!coreInitCallbackCalled) {
                checkInitialStorageLoadNum--;
                if (checkInitialStorageLoadNum <= 0) {
                    callCoreInitCallback(coreInitCallback);
                }
            }
        }

        /// <summary>
        /// iOS and OSX always get a photo size of 0. The flag only matters if it is set before
        /// onCoreInited checks it.
        /// </summary>
        protected void setShouldInitGameServices(int photoSize) {
            NComm.Platform pl = getPlatform();
            if (pl == NComm.Platform.iOS || pl == NComm.Platform.OSX) {
                photoSize = 0;
            }
            gameServicesPhotoSize = photoSize;
            doInitGameServices = true;
        }

        /// <summary>
        /// Only WSA outside a phone needs an in-app quit button.
        /// </summary>
        public bool mustShowQuitButton() {
            NComm.Platform pl = getPlatform();
            if (pl == NComm.Platform.WSA && !WSA.WSAStub.isRunningOnPhone()) {
                return true;
            }
            return false;
        }

        public bool shouldQuitOnBack() {
            return true;
        }

        /// <summary>
        /// True when a quit button is required, and on OSX; false elsewhere.
        /// </summary>
        public bool mustShowQuitConfirmation() {
            if (mustShowQuitButton()) return true;

            switch (getPlatform()) {
                case NComm.Platform.OSX:
                    return true;
                case NComm.Platform.ThirdParty:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Throws until onCoreInited has set coreInited, which happens before game services login
        /// and cloud loads finish.
        /// </summary>
        public bool isFBBackendAvailable() {
            if (!isCoreInitialized()) {
                throw new Exception("Core not initialized");
            }
            return pCap.hasFacebook;
        }

        /// <summary>
        /// Needs the Facebook backend; Apple TV never qualifies, and Android TV qualifies only for
        /// the Amazon Fire TV games variant.
        /// </summary>
        public bool isFBRequestsAvailable() {
            if (isFBBackendAvailable()) {
                switch (platform) {
                    case NComm.Platform.iOS:
                        if (isPlatformTV()) {
                            return false;
                        }
                        break;
                    case NComm.Platform.Android:
                        if (isPlatformTV()) {
                            if (getGamesVariant() != NComm.ANDROID_AMAZON_FIRE_TV) {
                                return false;
                            }
                        }
                        break;
                }
                return true;
            }
            return false;
        }

        public bool isFBBackendDiverted() {
            if (!isCoreInitialized()) {
                throw new Exception("Core not initialized");
            }
            return pCap.facebookIsDiverted;
        }

        /// <summary>
        /// Only the Fire TV variant on Android counts here; ANDROID_AMAZON is not matched.
        /// </summary>
        protected bool isVariantAmazon(int variant) {
            if (getPlatform() == NComm.Platform.Android && variant == NComm.ANDROID_AMAZON_FIRE_TV) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the core as inited first, so capability checks stop throwing, then asks the
        /// factory once for an initial scene loader and starts loading it. The callback is then
        /// handed to game services login or straight to cloud storage loading.
        /// </summary>
        void onCoreInited(Action cb) {
            coreInited = true;

            if (initialSceneLoaderCB != null) {
                iSceneLoader = initialSceneLoaderCB();
                initialSceneLoaderCB = null;
                if (iSceneLoader != null) startInitialSceneLoad();
            }

            // With game services the callback is parked and resumed from the first login status
            // event inside initGameServices.
            if (doInitGameServices && hasGameServices()) {
                coreInitCallback = cb;
                initGameServices(gameServicesPhotoSize);
            } else {
                startCloudStorageInitialLoad(cb, null);
            }
        }

        /// <summary>
        /// Public so a caller can retry after a failed load, since the loading flag is reset in the
        /// result callback. On failure the progress callback gets -1 with the exception and is kept
        /// for the retry.
        /// </summary>
        public void startInitialSceneLoad() {
            if (initialSceneIsLoading) throw new Exception("Initial Scene loading is already in progress");

            initialSceneIsLoading = true;
            if (iSceneLoader == null) throw new Exception("No scene bundle requests in initCore callback");
            // On success the progress callback is dropped and core init may finish if it was only
            // waiting on the scene.
            getAssetBundleManager().load(iSceneLoader.assetBundle, iSceneLoader.ignoreDependencyBundles, (progress) => {
                if (initialSceneLoaderProgress != null) initialSceneLoaderProgress(progress, null);
            }, (bundle, error) => {
                initialSceneIsLoading = false;
                if (error == null) {
                    initialSceneLoaderProgress = null;
                    callCoreInitAfterInitialSceneLoad();
                } else if (initialSceneLoaderProgress != null) initialSceneLoaderProgress(-1, error);
            });
        }

        /// <summary>
        /// The counter is set to the number of cloud storages before user info is passed on, so
        /// onInitialCloudStorageDataLoad can count every first load. uInfo is null when game
        /// services are not part of init.
        /// </summary>
        void startCloudStorageInitialLoad(Action cb, UserInfo uInfo) {
            if (cloudEncStorage.Count > 0) {
                checkInitialStorageLoadNum = cloudEncStorage.Count;
                coreInitCallback = cb;
                setCloudStorageUserInfo(uInfo);
            } else {
                callCoreInitCallback(cb);
            }
        }

        /// <summary>
        /// Marks the callback as reached; if an initial scene is still loading the callback is
        /// parked until callCoreInitAfterInitialSceneLoad runs.
        /// </summary>
        void callCoreInitCallback(Action cb) {
            coreInitCallbackCalled = true;

            if (iSceneLoader != null && !iSceneDone) {
                iSceneCoreCB = cb;
            } else {
                onCoreFinallyInited(cb);
            }
        }

        /// <summary>
        /// Runs once. If core init has not reached its callback yet, this only marks the scene
        /// done, and callCoreInitCallback then finishes directly.
        /// </summary>
        void callCoreInitAfterInitialSceneLoad() {
            if (iSceneDone) return;
            iSceneDone = true;
            if (!coreInitCallbackCalled) return;

            if (iSceneCoreCB != null) {
                onCoreFinallyInited(iSceneCoreCB);
                iSceneCoreCB = null;
            }
        }

        /// <summary>
        /// On a watch this restores the system sleep timeout that onSetWatchOrientation set to
        /// NeverSleep during init, then calls the caller's callback.
        /// </summary>
        void onCoreFinallyInited(Action cb) {
            if (isPlatformWatch()) Screen.sleepTimeout = SleepTimeout.SystemSetting;
            cb();
        }

        void setCloudStorageUserInfo(UserInfo userInfo) {
            foreach (var cs in cloudEncStorage.Values) {
                cs.setUser (userInfo);
            }
        }

        /// <summary>
        /// Locks watch builds to portrait and keeps the screen awake while initialization runs.
        /// </summary>
        protected virtual void onSetWatchOrientation() {
            Screen.orientation = ScreenOrientation.Portrait;
            Screen.autorotateToLandscapeLeft = false;
            Screen.autorotateToLandscapeRight = false;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }

        public NComm.Platform getPlatform() {
            return platform;
        }

        /// <summary>
        /// Each getter asks NComm for the component on every call and casts the result; a component
        /// of another type would throw InvalidCastException.
        /// </summary>
        public GameLib getGameLib() {
            return (GameLib) nComm.getComponent(NComm.GAMELIB, this);
        }

        protected Ads getAds() {
            return (Ads) nComm.getComponent(NComm.ADS, this);
        }

        protected Store getStore() {
            return (Store) nComm.getComponent(NComm.STORE, this);
        }

        public Misc getMisc() {
            return (Misc) nComm.getComponent(NComm.MISC, this);
        }

        protected NativeComm.components.Social getSocial() {
            return (NativeComm.components.Social) nComm.getComponent(NComm.SOCIAL, this);
        }

        public NativeComm.components.Network getNetwork() {
            return (NativeComm.components.Network)nComm.getComponent(NComm.NETWORK, this);
        }

        /**
         * Call once per app run. This method is really asynchronous so that platforms requiring non-main-thread
         * detections can work.
         */
        public virtual void initCore(Action initCB) {
            if (inCoreInit) {
                throw new Exception("initCore already called");
            }
            inCoreInit = true;

            if (getPlatform() == NComm.Platform.Other) {
                // Type.GetType returns null when the UnityEditor assembly is absent, so
                // editorTargetPlatform stays null outside the editor.
                Type activeBuildTargetSettings = Type.GetType("UnityEditor.EditorUserBuildSettings,UnityEditor");
                if (activeBuildTargetSettings != null) {
                    editorTargetPlatform = activeBuildTargetSettings.GetProperty("activeBuildTarget").GetValue(null,null).ToString();
                }
            }

            getStore().getAPIAvailability((storeApi) => {
                isStoreAPIAv = storeApi;
                getMisc().getPlatformHardware((pCap) => {
                    this.pCap = pCap;
                    if (isPlatformWatch()) onSetWatchOrientation();
                    getMisc().getPlatformVariant((sv, gv) => {
                        this.storeVariant = sv;
                        this.gamesVariant = gv;

                        // On the Amazon Fire TV games variant, masterInit is told user data lives
                        // only in the cloud.
                        bool hasCloudOnlyUserData = isVariantAmazon(this.gamesVariant);

                        getGameLib().isAvailable((isGameSAv) => {
                            this.hGameServices = isGameSAv;
                            getGameLib().isCloudStorageAvailable((isCSAv) => {
                                Storage2.masterInit(encStorage, isCSAv, hasCloudOnlyUserData, () => {
                                    getMisc().getConnectedDisplayInfo((displayInfo) => {
                                        connectedDisplayInfo = displayInfo;
                                        onCoreInited(initCB);
                                    });
                                });
                            });
                        });
                    });
                });
            });
        }

        /// <summary>
        /// The scene loader and progress callbacks are stored only on platforms other than Other,
        /// so in the editor no initial scene bundle is loaded.
        /// </summary>
        public virtual void initCore(Action initCB, Func<InitialSceneLoader> initialSceneLoaderCB, Action<int, Exception> initialSceneLoaderProgress) {
            if (platform != NComm.Platform.Other) {
                this.initialSceneLoaderCB = initialSceneLoaderCB;
                this.initialSceneLoaderProgress = initialSceneLoaderProgress;
            }
            initCore(initCB);
        }

        /// <summary>
        /// Ignored while a toggle is already pending; cb runs when the next login status arrives,
        /// or at once when gamesServicesLogin hits a non-retryable error.
        /// </summary>
        public void gamesServicesToggleLogin(Action cb) {
            if (toggleLoginCB != null) {
                return;
            }
            toggleLoginCB = cb;
            if (isLoggedInGameServices()) {
                gamesServicesLogout();
            } else {
                gamesServicesLogin();
            }
        }

        protected void gamesServicesSendEvent(string name, Dictionary<string, object> dimensions, Dictionary<string, object> measurements, int inc) {
            if (isLoggedInGameServices()) {
                getGameLib().sendEvent(name, dimensions, measurements, inc);
            }
        }

        protected void gamesServicesSetPresence(bool activeInTitle, string pId, List<string> tokens) {
            if (isLoggedInGameServices()) {
                getGameLib().setPresence(activeInTitle, pId, tokens);
            }
        }

        public virtual BaseComp getCustomComponent(int comp, NComm nc) {
            return null;
        }

        public void getPackageVersion(Action<string> cb) {
            getMisc().getPackageVersion(cb);
        }

        /// <summary>
        /// Only Signed counts; Error and NotSigned both report false.
        /// </summary>
        public bool isLoggedInGameServices() {
            return lastLoginStatus == LoginStatus.Signed;
        }

        public int getGamesVariant() {
            return gamesVariant;
        }

        /// <summary>
        /// Requires the library to be available and game services to have been requested through
        /// setShouldInitGameServices.
        /// </summary>
        public virtual bool hasGameServices() {
            return hGameServices && doInitGameServices;
        }

        public int getStoreVariant() {
            return storeVariant;
        }

        public void setShowScoresAchievementsCallback(Action<string> sscb, Action showAchievementsCB) {
            showScoresCB = sscb;
            this.showAchievementsCB = showAchievementsCB;
        }

        public void showToast(string s) {
            getMisc().showToast(s);
        }

        public void setActivityCallback(Action<bool> cb) {
            getMisc().setActivityCB(cb);
        }

        public bool isStoreAPIAvailable() {
            return isStoreAPIAv;
        }

        public bool isPlatformTV() {
            return pCap.isTV;
        }

        public bool isPlatformTablet() {
            return pCap.isTablet;
        }

        public bool isPlatformWatch() {
            return pCap.isWatch;
        }

        /// <summary>
        /// WSA asks WSA.WSAStub at call time; other platforms use the value captured in the
        /// constructor.
        /// </summary>
        public bool isPlatformConsole() {
            if (getPlatform() == NComm.Platform.WSA) {
                return WSA.WSAStub.isConsole();
            }
            return isConsole;
        }

        /// <summary>
        /// ThirdParty also covers the Windows player, so the runtime check separates WebGL.
        /// </summary>
        public bool isPlatformWeb() {
            return getPlatform() == NComm.Platform.ThirdParty && Application.platform == RuntimePlatform.WebGLPlayer;
        }

        public bool shouldCheckPlatformResolution() {
            if (getPlatform() == NComm.Platform.OSX) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for OSX, for WSA devices that are not a phone, not touch-capable and not a console,
        /// and for the Facebook WebGL store variant.
        /// </summary>
        public bool isPlatformStandalone() {
            switch (getPlatform ()) {
                case NComm.Platform.OSX:
                    return true;
                case NComm.Platform.WSA:
                    if (!WSA.WSAStub.isRunningOnPhone() && !WSA.WSAStub.isTouchCapable() && !WSA.WSAStub.isConsole()) {
                        return true;
                    }
                    break;
                case NComm.Platform.ThirdParty:
                    if (storeVariant == NComm.THIRD_PARTY_FB_WEBGL) {
                        return true;
                    }
                    break;
            }
            return false;
        }

        public bool isPlatformFacebook() {
            return getPlatform() == NComm.Platform.ThirdParty && getGamesVariant() == NComm.THIRD_PARTY_FB_WEBGL;
        }

        /// <summary>
        /// With genericAlertCB set, only the title and message are passed on, with a null byte
        /// array.
        /// </summary>
        public void showAlert(string title, string msg, string okBut, string cancelBut, Action<bool> cb) {
            if (genericAlertCB != null) {
                genericAlertCB(title, msg, null);
            } else {
                getMisc().showAlert(title, msg, okBut, cancelBut, cb);
            }
        }

        protected void openStorePage(bool openInEmbeddedWindow, bool openAppIfInstalled, MarketInfo mi) {
            getStore().openStorePage(mi, openInEmbeddedWindow, openAppIfInstalled);
        }

        /// <summary>
        /// Picks the market and id by platform: OSX uses the IOS market type with OSXId, Android
        /// picks Amazon, Samsung or Play from storeVariant, and Tizen pairs androidId with tizenId.
        /// ThirdParty without the Facebook WebGL variant, and Other, throw.
        /// </summary>
        protected MarketInfo getMarketInfo(string protocol, string iOSId, string OSXId, string androidId, string fbId, string fbNamespace, string tizenId, string uwpMarketId) {
            switch (platform) {
                case NComm.Platform.iOS:
                    return new MarketInfo(MarketInfo.IOS, protocol, iOSId);
                case NComm.Platform.OSX:
                    return new MarketInfo(MarketInfo.IOS, protocol, OSXId);
                case NComm.Platform.Android:
                    int vnt;
                    switch (storeVariant) {
                        case NComm.ANDROID_AMAZON:
                            vnt = MarketInfo.ANDROID_AMAZON;
                            break;
                        case NComm.ANDROID_SAMSUNG:
                            vnt = MarketInfo.ANDROID_SAMSUNG;
                            break;
                        default:
                            vnt = MarketInfo.ANDROID_PLAY;
                            break;
                    }
                    return new MarketInfo(vnt, androidId);
                case NComm.Platform.WSA:
                    return new MarketInfo(MarketInfo.UWP, protocol, uwpMarketId);
                case NComm.Platform.ThirdParty:
                    if (getStoreVariant() == NComm.THIRD_PARTY_FB_WEBGL) {
                        return new MarketInfo(MarketInfo.FB_WEBGL, fbId, fbNamespace);
                    }
                    break;

                case NComm.Platform.Tizen:
                    return new MarketInfo(MarketInfo.TIZEN, androidId, tizenId);
            }
            throw new Exception("Unknown platform");
        }

        protected virtual void buyProduct(StoreProduct product) {
            getStore().pay(product);
        }

        void buyOutProduct() {
            getStore().payOutProduct();
        }

        protected void restorePurchases(StoreProductRequestInfo[] consumables) {
            getStore().restore(consumables);
        }

        /// <summary>
        /// Registers the store listener once. Each transaction is mapped to onInAppCallback by
        /// state and then finished, including states that match no case.
        /// </summary>
        protected void initInAppCallback() {
            if (!hasInAppCallback) {
                hasInAppCallback = true;
                getStore().initListener((st) => {
                    switch (st.state) {
                        case StoreTransaction.STATE_OK:
                            onInAppCallback(true, st.productId, false);
                            break;
                        case StoreTransaction.STATE_RESTORED:
                            onInAppCallback(true, st.productId, true);
                            break;
                        case StoreTransaction.STATE_ERROR:
                            onInAppCallback(false, st.productId, false);
                            break;
                    }
                    getStore().finishTransaction(st);
                }, (sp) => {
                    // The out-product callback passes the product id and price to
                    // onInAppOutProduct.
                    onInAppOutProduct(sp.productId, sp.price);
                });
            }
        }

        /// <summary>
        /// Checks store availability first. Failure gives the platform message, a null product
        /// gives INAPP_ERROR_NO_PRODUCTS, and the error callback gives INAPP_ERROR_CONNECT. A found
        /// product gets the request's userData.
        /// </summary>
        protected void getProductData(StoreProductRequestInfo spri, Action<StoreProduct, string> cb) {
            getStore().getStoreAvailability((status) => {
                if (status) {
                    getStore().getProduct(spri, (product) => {
                        if (product != null) {
                            product.userData = spri.userData;
                            cb(product, null);
                        } else {
                            cb(null, INAPP_ERROR_NO_PRODUCTS);
                        }
                    }, () => {
                        cb(null, INAPP_ERROR_CONNECT);
                    });
                } else {
                    cb(null, getInAppStoreAvailabilityError());
                }
            });
        }

        /// <summary>
        /// Each returned product gets the userData of every request with the same productId, so
        /// with duplicates the last request wins. Results are keyed by productId, and an empty or
        /// null list counts as no products.
        /// </summary>
        protected void getProductsData(StoreProductRequestInfo[] spri, Action<Dictionary<string, StoreProduct>, string> cb) {
            getStore().getStoreAvailability((status) => {
                if (status) {
                    getStore().getProducts(spri, (products) => {
                        if (products != null && products.Count > 0) {
                            Dictionary<string, StoreProduct> result = new Dictionary<string, StoreProduct>(products.Count);
                            foreach (StoreProduct p in products) {
                                foreach (StoreProductRequestInfo r in spri) {
                                    if (r.productId.Equals(p.productId)) {
                                        p.userData = r.userData;
                                    }
                                }
                                result [p.productId] = p;
                            }
                            cb(result, null);
                        } else {
                            cb(null, INAPP_ERROR_NO_PRODUCTS);
                        }
                    }, () => {
                        cb(null, INAPP_ERROR_CONNECT);
                    });
                } else {
                    cb(null, getInAppStoreAvailabilityError());
                }
            });
        }

        /// <summary>
        /// Apple platforms get a message pointing to the Settings app; others get a generic one.
        /// </summary>
        string getInAppStoreAvailabilityError() {
            string errMsg;
            switch (platform) {
                case NComm.Platform.iOS:
                case NComm.Platform.OSX:
                    errMsg = "In-App purchases have been disabled. They can be re-enabled from the Settings app.";
                    break;
                default:
                    errMsg = "In-App purchases disabled.";
                    break;
            }
            return errMsg;
        }

        protected virtual void onInAppCallback(bool status, string id, bool restored) {
        }

        /// <summary>
        /// Default handling buys the out-product right away; subclasses can override to ask first.
        /// </summary>
        protected virtual void onInAppOutProduct(string id, string price) {
            buyOutProduct();
        }

        public void openUrl(string url) {
            getMisc().openUrl(url);
        }

        protected virtual void onGSUserForcedSignIn(UserInfo user) {
            getMisc().showAlert("Signed In", user.name + " signed in.", "OK", null, (okPressed) => {                
            });
        }

        protected virtual void onGSUserForcedSignOut(UserInfo user) {
            getMisc().showAlert("Signed Out", user.name + " signed out.", "OK", null, (okPressed) => {
            });
        }

        /// <summary>
        /// Picks an Apple-specific Game Center message or a generic connection error, shown through
        /// showAlert so genericAlertCB applies.
        /// </summary>
        protected virtual void onGSShowError() {
            string title;
            string msg;
            switch (platform) {
                case NComm.Platform.iOS:
                    title = "Game Center disabled";
                    msg = "Please open the Settings app, go to Game Center and login manually.";
                    break;
                case NComm.Platform.OSX:
                    title = "Game Center disabled";
                    msg = "Please open the Settings app, go to Internet Accounts -> Add Other Account -> GameCenter";
                    break;
                default:
                    title = "Connection error!";
                    msg = "Could not connect to game services. Check your internet connection.";
                    break;
            }
            showAlert(title, msg, "OK", null, (ok) => {});
        }

        /// <summary>
        /// Returns true only the first time it is called while enabled, and writes the flag
        /// immediately. The Signed case also calls it so that a later NotSigned event does not
        /// trigger an automatic login.
        /// </summary>
        bool checkInitialGamesServicesLogin() {
            if (doInitialGamesServicesLogin) {
                if (!getMiscStorage().get(PREF_INITIAL_GAMES_LOGIN, false)) {
                    getMiscStorage().set(PREF_INITIAL_GAMES_LOGIN, true).commit();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Without an available game library this only shows the error, and core init does not
        /// continue from here. The listener handles every login status change: the first event
        /// finishes core init, and later ones update cloud storages, achievements and pending show
        /// requests.
        /// </summary>
        void initGameServices(int photoSize) {
            if (!hGameServices) {
                onGSShowError();
                return;
            }

            GameLib gLib = getGameLib();
            gLib.initLogin((lgst, forcedSign, oldUser, userInitiated) => {
                switch (lgst) {
                    case GameLib.LOGIN_STATUS_SIGNED:
                        checkInitialGamesServicesLogin();
                        lastLoginStatus = LoginStatus.Signed;
                        break;
                    case GameLib.LOGIN_STATUS_NOT_SIGNED:
                        lastLoginStatus = LoginStatus.NotSigned;
                        // First NotSigned event: starts one automatic login and returns, leaving
                        // core init to the status event that follows.
                        if (checkInitialGamesServicesLogin()) {
                            gamesServicesLogin();
                            return;
                        }
                        break;
                    case GameLib.LOGIN_STATUS_ERROR:
                        lastLoginStatus = LoginStatus.Error;
                        break;
                }

                // The first status event continues core init with the current user; later events
                // only switch the user on the cloud storages.
                if (!coreInitCallbackCalled) {
                    startCloudStorageInitialLoad(coreInitCallback, gLib.getUserInfo());
                } else {
                    setCloudStorageUserInfo(gLib.getUserInfo());
                }

                if (lastLoginStatus == LoginStatus.Signed) {
                    if (forcedSign) {
                        onGSUserForcedSignIn(gLib.getUserInfo());
                    }
                    String uId = gLib.getUserInfo().id;
                    // Achievements are reloaded on first sign-in or after a user switch.
                    // initGamesLogin2(false) reports Signed at once, telling listeners the
                    // achievements will arrive later.
                    if (achievements == null || achievementsUserId != uId) {
                        achievements = null;
                        achievementsUserId = null;
                        initGamesLogin2(false);
                        getGameLib().loadAchievements((list) => {
                            UserInfo currentUser = gLib.getUserInfo();
                            // Discards the result if the user signed out or changed while
                            // achievements were loading.
                            if (currentUser.id == null || currentUser.id != uId) {
                                // canceled/changed user during load achievements
                                return;
                            }

                            if (list != null) {
                                achievementsUserId = uId;
                                achievements = new Dictionary<string, Achievement>(list.Count);
                                foreach (Achievement ach in list) {
                                    achievements [ach.id] = ach;
                                }
                            }
                            // Runs even when the list is null, so pending show requests are served
                            // without a cache.
                            initGamesLogin2(true);
                        }, false, 0);
                    } else {
                        initGamesLogin2(true);
                    }
                } else {                    
                    achievements = null;
                    achievementsUserId = null;
                    if (lastLoginStatus == LoginStatus.NotSigned) {
                        if (forcedSign && oldUser != null) {
                            onGSUserForcedSignOut(oldUser);
                        }
                        onGSLoginStatus(LoginStatus.NotSigned, false);
                    } else {
                        onGSLoginStatus(LoginStatus.Error, false);
                        if (userInitiated) {
                            onGSShowError();
                        }
                    }
                    // A pending leaderboard request is dropped silently, while a pending
                    // achievements callback gets false.
                    if (showLeaderboardId != null || tryShowAchievementsCB != null) {
                        showLeaderboardId = null;
                        if (tryShowAchievementsCB != null) {
                            tryShowAchievementsCB(false);
                        }
                        tryShowAchievementsCB = null;
                    }
                }
            }, photoSize);
        }

        /// <summary>
        /// Pending requests are read and cleared before they are served, so the guards in
        /// showScores and showAchievements let them through. A pending leaderboard wins over
        /// pending achievements.
        /// </summary>
        void initGamesLogin2(bool checkLeaderboardsAndAchievements) {
            onGSLoginStatus(LoginStatus.Signed, !checkLeaderboardsAndAchievements);
            if (checkLeaderboardsAndAchievements) {
                String pshowLeaderboardId = showLeaderboardId;
                Action<bool> ptryShowAchievementsCB = tryShowAchievementsCB;
                showLeaderboardId = null;
                tryShowAchievementsCB = null;
                if (pshowLeaderboardId != null) {
                    showScores(pshowLeaderboardId);
                } else if (ptryShowAchievementsCB != null) {
                    showAchievements(ptryShowAchievementsCB);
                }
            }
        }

        public bool showScoresFriendsButton() {
            if (getPlatform() == NComm.Platform.WSA) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ignored while a show request is pending. When signed in, WSA phones, the Facebook WebGL
        /// store variant and Other use the app's own UI through showAchievementsCB, while other
        /// platforms use the game library. Otherwise a login attempt is started and cb answers
        /// after it.
        /// </summary>
        public virtual void showAchievements(Action<bool> cb) {
            if (tryShowAchievementsCB == null && showLeaderboardId == null) {
                if (lastLoginStatus == LoginStatus.Signed) {
                    bool gcv = false;
                    switch (getPlatform()) {
                        case NComm.Platform.WSA:
                            if (WSA.WSAStub.isRunningOnPhone()) {
                                gcv = true;
                            }
                            break;                          
                        case NComm.Platform.ThirdParty:
                            if (storeVariant == NComm.THIRD_PARTY_FB_WEBGL) {
                                gcv = true;
                            }
                            break;
                        case NComm.Platform.Other:
                            gcv = true;
                            break;
                    }
                    if (gcv) {
                        if (showAchievementsCB != null) {
                            showAchievementsCB();
                            cb (true);
                        } else {
                            throw new Exception("Core::setShowScoresAchievementsCallback() in Achievements is not implemented");
                        }
                    } else {
                        getGameLib().showAchievements(cb);
                    }
                } else {
                    // NotSigned, or Error where a retry is allowed, parks the callback and
                    // authenticates; initGamesLogin2 or the failure branch in initGameServices
                    // answers it.
                    if (lastLoginStatus == LoginStatus.NotSigned || (lastLoginStatus == LoginStatus.Error && canTryLoginOnLoginError())) {
                        tryShowAchievementsCB = cb;
                        getGameLib().authenticateUser();
                    } else {
                        if (cb != null) {
                            cb(false);
                        }
                        onGSShowError();
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as showAchievements, except that every WSA device uses the app's own UI for
        /// scores and a failed login does not report back.
        /// </summary>
        protected void showScores(string lbId) {
            if (tryShowAchievementsCB == null && showLeaderboardId == null) {
                if (lastLoginStatus == LoginStatus.Signed) {
                    bool gcv = false;
                    switch (getPlatform()) {
                        case NComm.Platform.ThirdParty:
                            if (storeVariant == NComm.THIRD_PARTY_FB_WEBGL) {
                                gcv = true;
                            }
                            break;
                        case NComm.Platform.WSA:
                        case NComm.Platform.Other:
                            gcv = true;
                            break;
                    }
                    if (gcv) {
                        if (showScoresCB != null) {
                            showScoresCB(lbId);
                        } else {
                            throw new Exception("Core::setShowScoresAchievementsCallback() in Scores is not implemented");
                        }
                    } else {
                        getGameLib().showScores(lbId);
                    }
                } else {
                    if (lastLoginStatus == LoginStatus.NotSigned || (lastLoginStatus == LoginStatus.Error && canTryLoginOnLoginError())) {
                        showLeaderboardId = lbId;
                        getGameLib().authenticateUser();
                    } else {
                        onGSShowError();
                    }
                }
            }
        }

        /// <summary>
        /// Only forwarded while signed in.
        /// </summary>
        public void cancelGetAchievementsImages() {
            if (isLoggedInGameServices()) {
                getGameLib().cancelGetAchievementsImages();
            }
        }

        // can be called multiple times for one user as the achievements are loaded/checked after login
        public void getAchievements(Action<UserInfo, List<Achievement>> achievements, Action<string, byte[]> achievementsImagesCB) {
            if (isLoggedInGameServices()) {
                getGameLib().getAchievements((list) => {
                    if (isLoggedInGameServices()) {
                        achievements(getGameLib().getUserInfo(), list);
                    } else {
                        achievements(null, null);
                        cancelGetAchievementsImages();
                    }
                }, achievementsImagesCB);
            }
        }

        /// <summary>
        /// Fetches the local player's score first and the page of scores only if that worked. A
        /// failure at either step gives false, false and nulls.
        /// </summary>
        public void getScores(string leaderboardId, bool friends, int skip, int limit, Action<bool, bool, Score, List<Score>> cb) {
            getGameLib().getScoreForLocalPlayer(leaderboardId, friends, (currentScore, s) => {
                if (s) {
                    getGameLib().getScores(leaderboardId, friends, skip, limit, (status, hasMore, scores) => {
                        if (status) {
                            cb(true, hasMore, currentScore, scores);
                        } else {
                            cb(false, false, null, null);
                        }
                    });
                } else{
                    cb(false, false, null, null);
                }
            });
        }

        /// <summary>
        /// Only Apple TV uses one combined button for leaderboards and achievements.
        /// </summary>
        public bool gamesServicesSingleLeaderboardsAndAchievementsButton() {
            if (getPlatform() == NComm.Platform.iOS) {
                if (isPlatformTV()) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// False only for the Amazon Fire TV games variant on Android.
        /// </summary>
        public bool gamesServicesShouldDisableGameButtons() {
            if (isVariantAmazon(gamesVariant)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only the Android Play variant shows login/logout buttons; other Android variants,
        /// ThirdParty variants and WSA return false.
        /// </summary>
        public bool mustShowGamesServicesLoginLogoutButtons() {
            if (hasGameServices()) {
                switch (getPlatform ()) {
                    case NComm.Platform.Android:
                        return getGamesVariant() == NComm.ANDROID_PLAY;
                    case NComm.Platform.ThirdParty:
                        switch (getStoreVariant ()) {
                            case NComm.THIRD_PARTY_TIZEN_SAMSUNG:
                                // while Tizen/Samsung do have login/logout btn, we don't show them since
                                //  user is able to switch accounts - can't kill the session without messing with Tizen's login/logout alert dialogs
                                return false;
                        }
                        break;
                    case NComm.Platform.WSA:
                        // as allowed by Technical requirements for Windows Store apps - Certification (3.21.1.1)
                        // The 2015 spec has been followed since it doesn't require this anymore
                        return false;
                }
            }
            return false;
        }

        public bool gamesServicesLogoutButtonChangesUser() {
            return getPlatform() == NComm.Platform.WSA;
        }

        /// <summary>
        /// Authenticates from NotSigned, or from Error where retry is allowed. On iOS/OSX after an
        /// error it completes any pending toggle and shows the error. When already signed in it
        /// does nothing.
        /// </summary>
        protected void gamesServicesLogin () {
            if (lastLoginStatus == LoginStatus.NotSigned || (lastLoginStatus == LoginStatus.Error && canTryLoginOnLoginError())) {
                getGameLib().authenticateUser();
            } else if (lastLoginStatus == LoginStatus.Error) {
                if (toggleLoginCB != null) {
                    toggleLoginCB();
                    toggleLoginCB = null;
                }
                onGSShowError();
            }
        }

        /// <summary>
        /// Apple platforms do not retry after a login error; all others do.
        /// </summary>
        protected bool canTryLoginOnLoginError() {
            switch (getPlatform ()) {
                case NComm.Platform.iOS:
                case NComm.Platform.OSX:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only logs out when currently signed in.
        /// </summary>
        protected void gamesServicesLogout () {
            if (isLoggedInGameServices()) {
                getGameLib().logoutUser();
            }
        }

        /// <summary>
        /// The score goes to game services only when signed in, while the Facebook score is set in
        /// every case.
        /// </summary>
        protected void submitScore(string leaderboardId, int score, bool isLegacy = false) {
            if (isLoggedInGameServices()) {
                getGameLib().setScore(leaderboardId, score, isLegacy);
            }
            getMisc().fbSetScore(score);
        }

        /// <summary>
        /// Needed only for legacy WSA achievement reports; the default throws.
        /// </summary>
        protected virtual string getWSAAchievementsEventPrefix() {
            throw new Exception("BaseCore::getWSAAchievementsEventPrefix() not implemented");
        }

        /// <summary>
        /// The return value means "signed in to game services", not that a report was sent, and cb
        /// runs only when a report is sent. Nothing is sent while the achievements cache is null.
        /// Facebook gets the achievement once progress reaches 100, whatever the login state.
        /// </summary>
        protected bool reportAchievement(string achievementId, string fbAchievementId, int progress, bool useLegacyAPI, Action<bool> cb) {
            if (fbAchievementId != null && progress >= 100) {
                getMisc().fbReportAchievement(fbAchievementId);
            }
            if (isLoggedInGameServices()) {
                if (achievements != null) {
                    Achievement ach;
                    achievements.TryGetValue(achievementId, out ach);
                    // Skips reports that match the cached progress. Example: cached 50 and new 50
                    // sends nothing; new 80 sends a report.
                    if (ach == null || ach.getProgress() != progress) {
                        String reportAchievementId;
                        if (useLegacyAPI && getPlatform() == NComm.Platform.WSA) {
                            // The legacy WSA API expects the id prefixed with the
                            // subclass-supplied event prefix.
                            reportAchievementId = getWSAAchievementsEventPrefix() + achievementId;
                        } else {
                            reportAchievementId = achievementId;
                        }
                        getGameLib().reportAchievement(reportAchievementId, progress, useLegacyAPI, (status) => {
                            if (status) {
                                if (ach == null) {
                                    // On success an unknown achievement is added to the cache, so
                                    // the next identical report is skipped.
                                    achievements [achievementId] = ach = new Achievement(achievementId, progress);
                                }
                                ach.setProgress(progress);
                                // Only exactly 100 triggers onReportAchievement.
                                if (progress == 100) {
                                    onReportAchievement(ach);
                                }
                            }
                            cb(status);
                        });
                    }
                }
                return true;
            }
            return false;
        }

        public Dictionary<string, Achievement> getAchievements() {
            return achievements;
        }

        public UserInfo getGameServicesUserProfile() {
            return getGameLib().getUserInfo();
        }

        public void setGamesServicesLoginStatusCB(Action<bool> cb) {
            this.gamesServicesLoginStatusCB = cb;
        }

        public void gamesServicesShowUserProfile(string id) {
            getGameLib().showUserProfile(id);
        }

        public bool canShowGamesServicesUserProfile() {
            return hasGameServices() && getPlatform() == NComm.Platform.WSA;
        }

        /// <summary>
        /// Completes any pending login toggle before notifying the status listener, so toggle
        /// callers are answered on every status change.
        /// </summary>
        protected virtual void onGSLoginStatus(LoginStatus status, bool willLoadAchievementsLater) {            
            if (toggleLoginCB != null) {
                toggleLoginCB();
                toggleLoginCB = null;
            }

            callGamesServicesLoginStatusCB(status);
        }

        /// <summary>
        /// Reduces the status to a boolean: Error and NotSigned both arrive as false.
        /// </summary>
        protected virtual void callGamesServicesLoginStatusCB(LoginStatus status) {
            if (gamesServicesLoginStatusCB != null) {
                gamesServicesLoginStatusCB(status == LoginStatus.Signed);
            }
        }
    }
}

/*
 * Checks each platform call of the game's core end to end: a call on GCore or on a TestCore goes
 * to the device layer, and its answer comes back through a callback, so tests step frames before
 * asserting. A test that needs a fresh core builds a TestCore inside TheGame.InFolder, so that
 * core's saved data starts in a new folder. Whatever a test changes on the shared core or on
 * DeviceStub, such as the sound callback, the culture or the sign-in flags, it puts back at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Device;
using NativeComm.assets;
using NativeComm.components.gamelib;
using NativeComm.components.misc;
using NativeComm.components.store;
using nlib;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The platform layer's calls, each through NComm to the device stand-in and back.</summary>
    public class PlatformTests
    {
        [Fact]
        public void CoreInitCompletesSignedInWithTheBuildVersion()
        {
            TheGame.Start();
            Assert.True(GCore.get().isCoreInitialized());
            Assert.True(GCore.get().isLoggedInGameServices());
            // When signed in, the profile id is local, and the build version matches the one the
            // connect screen shows.
            Assert.Equal("local", GCore.get().getGameServicesUserProfile().id);
            Assert.Equal("1.0.0", GCore.get().getBuildVersion());
        }

        [Fact]
        public void InterstitialShowsWithBackAndSoundOffThenItsContinuationRunsOnce()
        {
            TheGame.Start();
            // Sound is switched on first, so that muting during the ad shows up as a change in the
            // reported sound states.
            if (!GCore.get().getSoundState())
                GCore.get().toggleSound();
            var sounds = new List<bool>();
            GCore.get().setSoundCallback(sounds.Add);
            int ended = 0;
            GCore.get().onGameStarted();
            Frames.Run(0.5f);
            // Half a second after onGameStarted, onGameEnded shows an interstitial. While it
            // shows, back is disabled, the last sound report is off, and the continuation has not
            // yet run.
            GCore.get().onGameEnded(() => ended++);
            Frames.Run(0.5f);
            Assert.False(GCore.get().isBackActionEnabled());
            Assert.False(sounds[sounds.Count - 1]);
            Assert.Equal(0, ended);
            // After 1.5 more seconds the ad has closed: the continuation has run once, back is
            // enabled again, and sound is reported on.
            Frames.Run(1.5f);
            Assert.Equal(1, ended);
            Assert.True(GCore.get().isBackActionEnabled());
            Assert.True(sounds[sounds.Count - 1]);

            // Without a loaded ad the next continuation runs at once, and the first stays done.
            int second = 0;
            GCore.get().onGameEnded(() => second++);
            // Two seconds are stepped so that a repeated run of either continuation would show in
            // the counts.
            Frames.Run(2);
            Assert.Equal(1, second);
            Assert.Equal(1, ended);
            // Clears the callback so that later tests do not report into this list.
            GCore.get().setSoundCallback(null);
        }

        [Fact]
        public void StoreAnswersUnpaid()
        {
            TestCore core = null;
            // The core lives in its own folder. The folder setting is restored after Init, but the
            // core stays usable for the calls below.
            TheGame.InFolder(() => core = new TestCore().Init());
            string error = null;
            // The third argument is the callback for a missing product, and it sets error to none.
            core.Store.getProduct(new StoreProductRequestInfo(StoreProductRequestInfo.TYPE_CONSUMABLE, "coins"), p => error = "got " + p.productId, () => error = "none");
            core.InitInApp();
            core.Buy(new StoreProduct(new Dictionary<string, object> { { "i", "coins" }, { "p", "1" }, { "t", "Coins" }, { "d", "" }, { "y", 2L } }));
            Frames.Run(0.5f);
            Assert.Equal("none", error);
            // Exactly one in-app callback must arrive: the report of the failed coins purchase.
            Assert.Equal(new[] { "coins failed" }, core.InApp);
        }

        [Fact]
        public void LoginToggleSignsOutAndBackIn()
        {
            TheGame.Start();
            var core = GCore.get();
            bool toggled = false;
            // The first toggle signs out and clears the profile, and a second toggle signs back
            // in; each waits for its own completion callback.
            core.gamesServicesToggleLogin(() => toggled = true);
            Frames.Until(() => toggled);
            Assert.False(core.isLoggedInGameServices());
            Assert.Null(core.getGameServicesUserProfile());
            toggled = false;
            core.gamesServicesToggleLogin(() => toggled = true);
            Frames.Until(() => toggled);
            Assert.True(core.isLoggedInGameServices());
            Frames.Run(1);
        }

        [Fact]
        public void AchievementReportedIsListedAndScoreSubmittedIsReadBack()
        {
            TestCore core = null;
            TheGame.InFolder(() =>
            {
                core = new TestCore().Init();
                // Achievements become available some time after Init, so the test waits for them
                // before reporting.
                Frames.Until(() => core.getAchievements() != null);
                bool? reported = null;
                // Both Report's return value and its later callback must be true.
                Assert.True(core.Report("first-win", 100, ok => reported = ok));
                core.Submit("best", 42);
                Frames.Until(() => reported != null);
                Assert.True(reported);

                List<Achievement> listed = null;
                core.getAchievements((user, list) => listed = list, (id, image) => { });
                Score mine = null;
                List<Score> all = null;
                // Asks for the first 10 scores of the board named best. The callback hands over
                // the player's own score and the full list.
                core.getScores("best", false, 0, 10, (ok, more, me, scores) => { mine = me; all = scores; });
                Frames.Until(() => listed != null && all != null);
                // The folder is new, so the only achievement and the only score are the ones just
                // made.
                var ach = Assert.Single(listed);
                Assert.Equal("first-win", ach.id);
                Assert.Equal(100, ach.getProgress());
                Assert.Equal(42, mine.score);
                Assert.Equal("Local Player", Assert.Single(all).userName);
            });
        }

        [Fact]
        public void AlertToastRatingAndUnavailableServicesAreAnswered()
        {
            TestCore core = null;
            TheGame.InFolder(() => core = new TestCore().Init());
            bool? ok = null, rate = null, network = null;
            // Alert, rating and network answers arrive by callback: the alert gives true, rating
            // is available, and the network reports unavailable.
            core.showAlert("Title", "Message", "OK", null, b => ok = b);
            core.isRateAvailable(b => rate = b);
            core.getNetwork().isAvailable(b => network = b);
            core.showToast("toast");
            core.openUrl("http://localhost/");
            Frames.Until(() => ok != null && rate != null && network != null);
            Assert.True(ok);
            Assert.True(rate);
            Assert.False(network);
            Assert.False(core.isFBBackendAvailable());

            // A login answered before any listener is kept for the first one.
            string output = JobTests.Output(() =>
            {
                core.getMisc().fbLogin(false, false);
                Frames.Run(0.3f);
            });
            // The stored login answer must be handled without any EXCEPTION line being printed.
            Assert.DoesNotContain("EXCEPTION", output);
            FBLoginData login = null;
            // A listener added after the answer receives it at once, so login is already set on
            // the next line and reports a failed login.
            core.getMisc().addFBLoginCB(d => login = d);
            Assert.False(login.isLoginOK());
        }

        [Fact]
        public void DisplayRefreshRateIsReadWithAPeriodWhateverTheCulture()
        {
            var old = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            // The current culture now uses a comma for decimals and a period for grouping, so
            // culture-bound parsing would read 59.94 as 5994.
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try
            {
                // Only r is checked; the other entries are passed as they stand.
                var info = new ConnectedDisplayInfo(new Dictionary<string, object> {
                    { "w", 1920L }, { "h", 1080L }, { "r", "59.94" }, { "m", "maker" }, { "d", "device" }, { "mo", "model" } });
                Assert.Equal(59.94f, info.refreshRate);
            }
            finally
            {
                // The culture is restored in the finally so later tests parse numbers as before.
                CultureInfo.CurrentCulture = old;
            }
        }

        [Fact]
        public void WebRequestReachesALocalListener()
        {
            TheGame.Start();
            var listener = new TcpListener(IPAddress.IPv6Any, 0);
            listener.Server.DualMode = true;
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    using var client = listener.AcceptTcpClient();
                    var stream = client.GetStream();
                    var request = new StringBuilder();
                    var buf = new byte[1024];
                    // Reads until the blank line that ends the headers. The path is the second
                    // space-separated token, so "GET /x HTTP/1.1" gives the body "hello /x".
                    while (!request.ToString().Contains("\r\n\r\n"))
                        request.Append(Encoding.ASCII.GetString(buf, 0, stream.Read(buf, 0, buf.Length)));
                    var body = "hello " + request.ToString().Split(' ')[1];
                    // The body is ASCII, so its character count equals its byte count for
                    // Content-Length.
                    var response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    stream.Write(response, 0, response.Length);
                }
                catch (Exception)
                {
                    // the test reports what did not arrive
                }
            }) { IsBackground = true }.Start();
            byte[] result = null;
            // error starts as none so the wait can tell an answer with a null error from no answer
            // yet; a successful call must set it to null.
            string error = "none";
            GCore.get().wwwRequest("http://localhost:" + port + "/x", null, null, (b, e) => { result = b; error = e; });
            Frames.Until(() => result != null || error != "none");
            listener.Stop();
            Assert.Null(error);
            Assert.Equal("hello /x", Encoding.UTF8.GetString(result));
        }

        [Fact]
        public void AssetBundleLoadsWithItsDependencyFromTheManifest()
        {
            // The bundles are written under AssetBundles/StandaloneLinux64 next to the data path,
            // a name that matches the platform the core reports below.
            string dir = Path.Combine(Application.dataPath, "..", "AssetBundles", "StandaloneLinux64");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "StandaloneLinux64"), "manifest bundle");
            // The manifest makes scene depend on common and level depend on missing. No file is
            // written for missing, so loading level must fail.
            File.WriteAllLines(Path.Combine(dir, "StandaloneLinux64.manifest"), new[] {
                "ManifestFileVersion: 0", "AssetBundleManifest:", "  AssetBundleInfos:",
                "    Info_0:", "      Name: scene", "      Dependencies:", "        Dependency_0: common",
                "    Info_1:", "      Name: common", "      Dependencies: {}",
                "    Info_2:", "      Name: level", "      Dependencies:", "        Dependency_0: missing",
                "    Info_3:", "      Name: missing", "      Dependencies: {}" });
            File.WriteAllText(Path.Combine(dir, "scene"), "scene bundle");
            File.WriteAllText(Path.Combine(dir, "common"), "common bundle");
            File.WriteAllText(Path.Combine(dir, "level"), "level bundle");

            TestCore core = null;
            TheGame.InFolder(() => core = new TestCore().Init());
            Assert.Equal("StandaloneLinux64", core.getEditorTargetPlatform());
            AssetBundleManager manager = core.getAssetBundleManager();
            AssetBundle scene = null, level = null;
            Exception sceneError = null, levelError = null;
            bool sceneDone = false, levelDone = false;
            // Both loads run together and each reports through its callback: scene arrives with no
            // error, while level gives null and an error.
            manager.load("scene", null, p => { }, (b, e) => { scene = b; sceneError = e; sceneDone = true; });
            manager.load("level", null, p => { }, (b, e) => { level = b; levelError = e; levelDone = true; });
            Frames.Until(() => sceneDone && levelDone);
            Assert.Null(sceneError);
            Assert.Equal("scene", scene.name);
            Assert.Null(level);
            Assert.NotNull(levelError);

            // Unloading a bundle skipped by the ignore list leaves its dependency to whoever
            // loaded it.
            manager.unload("scene");
            bool commonDone = false, skippedDone = false;
            // common is loaded by itself first, then scene is loaded with scene in the ignore
            // list. Both must answer before scene is unloaded again.
            manager.load("common", null, p => { }, (b, e) => commonDone = true);
            manager.load("scene", new List<string> { "scene" }, p => { }, (b, e) => skippedDone = true);
            Frames.Until(() => commonDone && skippedDone);
            manager.unload("scene");
        }

        [Fact]
        public void InitWithoutGameServicesAndFirstRunNotSignedIn()
        {
            try
            {
                // The DeviceStub flags are static, so the finally sets both back to true for later
                // tests.
                DeviceStub.gameServicesAvailable = false;
                TestCore core = null;
                TheGame.InFolder(() => core = new TestCore(true).Init());
                Assert.False(core.isLoggedInGameServices());
                // With game services unavailable, the core reports no service type and stays
                // signed out.
                Assert.Equal(NativeComm.core.BaseCore.GameService.None, core.getGamesServiceType());

                DeviceStub.gameServicesAvailable = true;
                DeviceStub.playerSignedIn = false;
                TheGame.InFolder(() =>
                {
                    // The first run signs in by itself; the next one, still signed out, does not.
                    core = new TestCore(true).Init();
                    Assert.True(core.isLoggedInGameServices());
                    // The first run stores __intglog as true in misc storage. The second core,
                    // created in the same folder, stays signed out.
                    Assert.True(core.MiscStorage.get("__intglog", false));
                    core = new TestCore(true).Init();
                    Assert.False(core.isLoggedInGameServices());
                });
            }
            finally
            {
                DeviceStub.gameServicesAvailable = true;
                DeviceStub.playerSignedIn = true;
            }
        }
    }
}

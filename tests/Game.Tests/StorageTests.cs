/*
 * Exercises how game settings persist, using xunit facts that pump frames until a condition holds.
 * Sound toggles go out to the JSON cloud save and come back into a fresh core. Conflicting cloud
 * saves merge each key by its "-t" timestamp. Password storages write files that read back only
 * with the same password, and the rating choice survives a restart. A commit held on its worker
 * thread must not overwrite a newer one. The helpers snapshot a file before acting and wait for it
 * to change, so each step sees its own write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using NativeComm.components.gamelib;
using NativeComm.storage2;
using NativeComm.util;
using nlib;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>GCore's settings and the storages under them.</summary>
    public class StorageTests
    {
        const string PASS = "STORAGE_SECRET_PLACEHOLDER";

        static string SavePath
        {
            get { return Path.Combine(Application.persistentDataPath, "device", "local", "save-cha.json"); }
        }

        static CloudLogStorage2 TransactionsLog()
        {
            // Invokes GCore's non-public instance method getTransactionsLog on the running core.
            // If that method is renamed, GetMethod returns null and Invoke throws.
            return (CloudLogStorage2)typeof(GCore).GetMethod("getTransactionsLog", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(GCore.get(), null);
        }

        /// <summary>Toggles the sound and waits until the cloud save holds the change.</summary>
        static bool Toggle()
        {
            // A missing file gives null, so the first write ever made still counts as a change.
            string before = File.Exists(SavePath) ? File.ReadAllText(SavePath) : null;
            GCore.get().toggleSound();
            // Waiting for new contents, not just for the file to exist, keeps an earlier save from
            // ending the wait.
            Frames.Until(() => File.Exists(SavePath) && File.ReadAllText(SavePath) != before);
            Frames.Run(0.5f);
            return GCore.get().getSoundState();
        }

        static Storage2 Loaded(Storage2 st)
        {
            bool done = false;
            // masterInit gets a single-entry map and a callback that sets done; Frames.Until keeps
            // frames running until loading finishes.
            Storage2.masterInit(new Dictionary<string, Storage2> { { "st", st } }, false, false, () => done = true);
            Frames.Until(() => done);
            return st;
        }

        static string Commit(Storage2 st, string path)
        {
            string before = File.Exists(path) ? File.ReadAllText(path) : null;
            st.commit();
            // Requires non-empty text that differs from the snapshot, so a partly written file or
            // the old contents do not end the wait.
            Frames.Until(() => File.Exists(path) && File.ReadAllText(path) is string now && now != "" && now != before);
            return File.ReadAllText(path);
        }

        [Fact]
        public void ToggledSoundIsReportedAndReadBackByAFreshLoad()
        {
            TheGame.Start();
            bool before = GCore.get().getSoundState();
            var reported = new List<bool>();
            GCore.get().setSoundCallback(reported.Add);
            bool after = Toggle();
            GCore.get().setSoundCallback(null);
            Assert.Equal(!before, after);
            // The callback fires twice, first with the current state and then with the toggled
            // one.
            Assert.Equal(new[] { before, after }, reported);

            // A new core reads from storage, so this checks the persisted value and not the one
            // held in memory.
            var fresh = new TestCore(true).Init();
            Assert.Equal(after, fresh.Cloud.get("snd", true));
        }

        [Fact]
        public void CloudSaveReachesThePlayersSaveAndComesBackAtTheNextLoad()
        {
            TheGame.Start();
            bool sound = Toggle();
            string save = File.ReadAllText(SavePath);
            Assert.DoesNotContain("snd", save);

            // Removing this local file makes the fresh core take the sound setting from the cloud
            // save, which sets "snd-t" to a positive time.
            File.Delete(Path.Combine(Application.persistentDataPath, "cha_ulocal.dat"));
            var fresh = new TestCore(true).Init();
            Frames.Until(() => fresh.Cloud.get("snd-t", 0) > 0);
            // The default is the opposite value, so a missing key fails the assertion.
            Assert.Equal(sound, fresh.Cloud.get("snd", !sound));
        }

        [Fact]
        public void CloudConflictMergesSoundByTimeAndKeepsOtherKeys()
        {
            TheGame.Start();
            Toggle();

            // Another session saves a newer sound setting and a key of its own.
            var other = new TestCore(true).Init();
            bool newer = !GCore.get().getSoundState();
            // A timestamp 1000 seconds ahead makes the other session's sound value the newer one
            // in the merge.
            other.Cloud.set("snd", newer).set("snd-t", (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1000).set("extra", "kept");
            string stored = File.ReadAllText(SavePath);
            other.Cloud.commit();
            Frames.Until(() => File.ReadAllText(SavePath) != stored);

            // This session's save comes back as a conflict: the newer value wins.
            GCore.get().toggleSound();
            // "extra" appearing in this session's log proves the merge kept a key it never wrote.
            Frames.Until(() => (string)TransactionsLog().get("extra", null) == "kept");
            Frames.Run(1);
            Assert.Equal(newer, GCore.get().getSoundState());

            // An older value from another session leaves this one's.
            other = new TestCore(true).Init();
            // A "snd-t" of 1 is older than this session's timestamp, so its own sound value should
            // win. "notf" serves as a marker that the merge ran.
            other.Cloud.set("snd", GCore.get().getSoundState()).set("snd-t", 1).set("notf", true).set("notf-t", 1);
            stored = File.ReadAllText(SavePath);
            other.Cloud.commit();
            Frames.Until(() => File.ReadAllText(SavePath) != stored);
            // Expected state after the toggle below, since the older remote value must not
            // override it.
            bool mine = !GCore.get().getSoundState();
            GCore.get().toggleSound();
            Frames.Until(() => TransactionsLog().get("notf", false));
            Frames.Run(1);
            Assert.Equal(mine, GCore.get().getSoundState());
        }

        [Fact]
        public void StorageWithPasswordIsNotPlainTextAndReadsBack()
        {
            TheGame.InFolder(() =>
            {
                string path = Path.Combine(Application.persistentDataPath, "st.dat");
                var st = Loaded(new Storage2("st", "secret", false));
                st.set("coins", 125L).set("name", "anna");
                string stored = Commit(st, path);
                Assert.DoesNotContain("anna", stored);
                Assert.DoesNotContain("coins", stored);

                var again = Loaded(new Storage2("st", "secret", false));
                Assert.Equal(125L, again.get("coins", 0L));
                Assert.Equal("anna", again.get("name", (object)null));
                // The wrong password cannot decrypt the file, so the key reads back as the
                // default.
                Assert.Null(Loaded(new Storage2("st", "wrong", false)).get("name", (object)null));
            });
        }

        [Fact]
        public void MiscStorageKeepsTheRatingForTheNextRun()
        {
            TheGame.InFolder(() =>
            {
                var core = new TestCore().Init();
                bool? available = null;
                core.isRateAvailable(a => available = a);
                Frames.Until(() => available != null);
                Assert.True(available);
                core.Rate(new MarketInfo(MarketInfo.ANDROID_PLAY, "game"));
                Frames.Until(() => File.Exists(Path.Combine(Application.persistentDataPath, "msk.dat")));
                Frames.Run(0.5f);

                var next = new TestCore().Init();
                available = null;
                next.isRateAvailable(a => available = a);
                Frames.Until(() => available != null);
                Assert.False(available);
            });
        }

        class GatedStorage : Storage2
        {
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim();

            public GatedStorage() : base("st", null, false) { }

            protected override void onPreEncryptDataWorkerThread(UserInfo uInfo, string sData, bool doEncrypt, string pass, int commitIndex)
            {
                // Blocks the worker for the commit numbered 1 until the test sets Gate, letting a
                // later commit finish first.
                if (commitIndex == 1) Gate.Wait();
            }
        }

        [Fact]
        public void CommitOvertakenByANewerOneDoesNotOverwriteIt()
        {
            TheGame.InFolder(() =>
            {
                string path = Path.Combine(Application.persistentDataPath, "st.dat");
                var st = (GatedStorage)Loaded(new GatedStorage());
                // This commit stalls in the gated hook while the next one is written.
                st.set("v", "first").commit();
                st.set("v", "second");
                Assert.Contains("second", Commit(st, path));
                // Releasing the held commit lets it try to write its older "first" data.
                st.Gate.Set();
                // Gives the released worker time to finish before the file is checked.
                Thread.Sleep(300);
                Frames.Run(0.5f);
                Assert.Contains("second", File.ReadAllText(path));
            });
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BubbleEngine;
using Host;
using NativeComm.core;
using NativeComm.util;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Drives the engine stand-in's frame loop in fixed steps.</summary>
    static class Frames
    {
        /// <summary>
        /// Steps until done. Sockets and worker threads run in real time, so the limit is real
        /// seconds too, however far the frames have gone.
        /// </summary>
        public static void Until(Func<bool> done, float seconds = 30, float step = 0.05f)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("condition not met in " + seconds + " s");
                EngineLoop.step(step);
                Thread.Sleep(1);
            }
        }

        public static void Run(float seconds, float step = 0.05f)
        {
            for (float t = 0; t < seconds; t += step)
            {
                EngineLoop.step(step);
                Thread.Sleep(1);
            }
        }
    }

    /// <summary>
    /// The game as the host starts it, once per test run: one data folder, the server setting
    /// pointed at this machine, both scenes registered, InitalScene loaded and run until the
    /// connect screen shows.
    /// </summary>
    static class TheGame
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly int ServerPort = FreePort();
        static bool started;

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void Start()
        {
            if (started)
            {
                BackToConnectScreen();
                return;
            }
            started = true;
            Environment.SetEnvironmentVariable("GAME_SERVER_HOST", "localhost");
            Environment.SetEnvironmentVariable("GAME_SERVER_PORT", ServerPort.ToString());
            Application.persistentDataPath = DataFolder;
            PlayerPrefs.SetString("username", "tester");
            PlayerPrefs.Save();
            Scenes.Register();
            EngineLoop.loadScene("InitalScene");
            Frames.Until(() => ScreenManager.Instance != null && ScreenManager.Instance.CurrentScreen == ScreenManager.Instance.connectScreen);
            // The connect screen starts, reading the saved name, a frame later.
            Frames.Run(0.5f);
        }

        /// <summary>Ends whatever the last test left running and waits on the connect screen.</summary>
        public static void BackToConnectScreen()
        {
            Frames.Run(1);
            Frames.Until(() => nlib.GCore.get().isBackActionEnabled() && Scenes.BoardStats.BackButtonEnabled, 10);
            ServerController.Instance.OnDisconnect();
            var screens = ScreenManager.Instance;
            if (screens.CurrentScreen != screens.connectScreen)
                screens.TransitionToScreen(screens.connectScreen);
            Frames.Run(1.5f);
        }

        public static string Screen
        {
            get { return ScreenManager.Instance?.CurrentScreen?.name; }
        }

        public static string Label(string name)
        {
            foreach (var t in EngineLoop.findAll<UnityEngine.UI.Text>())
                if (t.name == name) return t.text;
            throw new ArgumentException("no label " + name);
        }

        /// <summary>A swap that makes a run on the given board, found by trying each one.</summary>
        public static int[] LegalSwap(GameBoardObject[] objects, int rows, int cols)
        {
            var types = new GameBoardObjectType[objects.Length];
            for (int i = 0; i < objects.Length; i++) types[i] = objects[i].type;
            for (int pos = 0; pos < types.Length; pos++)
                foreach (int other in new[] { pos + 1, pos + cols })
                {
                    if ((other == pos + 1 && pos % cols == cols - 1) || other >= types.Length) continue;
                    if (!objects[pos].isPlayable() || !objects[other].isPlayable()) continue;
                    (types[pos], types[other]) = (types[other], types[pos]);
                    bool run = HasRun(types, rows, cols);
                    (types[pos], types[other]) = (types[other], types[pos]);
                    if (run) return new[] { pos, other };
                }
            return null;
        }

        static bool HasRun(GameBoardObjectType[] t, int rows, int cols)
        {
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    int p = r * cols + c;
                    if (t[p] == GameBoardObjectType.Filled) continue;
                    if (c + 2 < cols && t[p + 1] == t[p] && t[p + 2] == t[p]) return true;
                    if (r + 2 < rows && t[p + cols] == t[p] && t[p + 2 * cols] == t[p]) return true;
                }
            return false;
        }

        /// <summary>Swipes the bubble at pos toward other, as a person would.</summary>
        public static void Swipe(int pos, int other, int cols)
        {
            string dir = other == pos + 1 ? "right" : other == pos - 1 ? "left" : other > pos ? "up" : "down";
            Commands.Swipe(pos / cols, pos % cols, dir);
        }

        /// <summary>Swaps and commits one legal move on the single-player board.</summary>
        public static void PlayOneMove()
        {
            var stats = Scenes.BoardStats;
            var meta = stats.GetBoardMeta();
            var objects = new GameBoardObject[stats.gameBoardBubbles.Length];
            for (int i = 0; i < objects.Length; i++) objects[i] = stats.gameBoardBubbles[i].BubbleData;
            var swap = LegalSwap(objects, meta.rows, meta.cols);
            Swipe(swap[0], swap[1], meta.cols);
        }

        /// <summary>Runs the body with another data folder, then puts the game's back.</summary>
        public static void InFolder(Action body)
        {
            Start();
            Application.persistentDataPath = Path.Combine(DataFolder, "other-" + Guid.NewGuid().ToString("N"));
            try
            {
                body();
            }
            finally
            {
                Application.persistentDataPath = DataFolder;
            }
        }
    }

    /// <summary>A game's core, as GCore is one, opening BaseCore's protected calls to the tests.</summary>
    class TestCore : BaseCore
    {
        public bool Inited;
        public readonly List<string> InApp = new List<string>();

        public TestCore(bool withCloudStorage = false, string pass = "STORAGE_SECRET_PLACEHOLDER")
        {
            setShouldInitGameServices(InitStatus.WILL_INIT);
            if (withCloudStorage)
                Cloud = (NativeComm.storage2.CloudLogStorage2)initCloudStorage("cha", pass, true);
        }

        public NativeComm.storage2.CloudLogStorage2 Cloud { get; private set; }

        public TestCore Init()
        {
            initCore(() => Inited = true);
            Frames.Until(() => Inited);
            return this;
        }

        public NativeComm.components.Ads Ads { get { return getAds(); } }
        public NativeComm.components.Store Store { get { return getStore(); } }
        public NativeComm.storage2.Storage2 MiscStorage { get { return getMiscStorage(); } }
        public void InitInApp() { initInAppCallback(); }
        public void Buy(NativeComm.components.store.StoreProduct p) { buyProduct(p); }
        public void Rate(MarketInfo mi) { rate(mi); }
        public bool Report(string id, int progress, Action<bool> cb) { return reportAchievement(id, null, progress, false, cb); }
        public void Submit(string board, int score) { submitScore(board, score); }

        protected override void onInAppCallback(bool status, string id, bool restored)
        {
            InApp.Add(id + (status ? " ok" : " failed"));
        }
    }
}

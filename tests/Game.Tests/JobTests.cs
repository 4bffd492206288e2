/*
 * Runs the game's start-up jobs end to end through the host's scenes. Each test calls
 * TheGame.Start, which either boots the game or brings it back to the connect screen, drives it
 * with Commands, and steps frames until a screen or label shows. Private helpers reach what the UI
 * does not expose: a reflected field lowers the opponent's starting points so a single-player
 * match ends quickly, Tmp reads TextMeshPro labels by object name, and Output captures console
 * writes so analytics lines can be checked. All tests share one running game, so each test
 * restores what it changes, such as the saved name and the start points.
 */
using System;
using System.IO;
using System.Reflection;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The jobs of the start, each run as a person would, through the host's scenes.</summary>
    public class JobTests
    {
        static void SetStartPoints(PlayerStats stats, int points)
        {
            // Writes the private startPoints field by reflection. The name must match the field in
            // PlayerStats exactly, or GetField returns null and the SetValue call throws.
            typeof(PlayerStats).GetField("startPoints", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(stats, points);
        }

        /// <summary>
        /// Returns the text of the first TextMeshProUGUI whose object name matches, or null when
        /// none does; TheGame.Label instead reads UI Text and throws when the name is absent.
        /// </summary>
        static string Tmp(string name)
        {
            foreach (var t in EngineLoop.findAll<TextMeshProUGUI>())
                if (t.name == name) return t.text;
            return null;
        }

        internal static string Output(Action body)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            // Console.Out is swapped for a StringWriter only while the body runs. The finally
            // restores the old writer even when the body throws, so later tests print normally.
            Console.SetOut(sw);
            try { body(); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        /// <summary>Plays single-player moves until the game-over screen, the opponent starting low.</summary>
        static void PlayToGameOver()
        {
            // With the opponent starting at 10 points, a few merges bring it to zero. The finally
            // sets 60 again so later matches are not shortened.
            SetStartPoints(Scenes.BoardStats.otherPlayer, 10);
            try
            {
                Commands.Run("click single");
                Frames.Until(() => TheGame.Screen == "GameplayScreen");
                // At most 20 moves are made, and the loop stops early once the screen leaves
                // GameplayScreen. Each turn waits until input is open and no merge runs, settles
                // for one second, swipes one legal move, then steps nine seconds of frames.
                for (int i = 0; i < 20 && TheGame.Screen == "GameplayScreen"; i++)
                {
                    Frames.Until(() => !Scenes.BoardStats.InputStopped && !Scenes.BoardStats.CurrentlyMerging);
                    Frames.Run(1);
                    TheGame.PlayOneMove();
                    Frames.Run(9);
                }
                // Game over may come after the last loop pass, so up to 15 more real seconds are
                // allowed.
                Frames.Until(() => TheGame.Screen == "GameOverScreen", 15);
            }
            finally
            {
                SetStartPoints(Scenes.BoardStats.otherPlayer, 60);
            }
        }

        [Fact]
        public void StartUpShowsTheConnectScreenWithVersionAndSavedName()
        {
            TheGame.Start();
            Assert.True(nlib.GCore.get().isCoreInitialized());
            Assert.Equal("ConnectScreen", TheGame.Screen);
            Assert.Equal("1.0.0", Tmp("BuildText"));
            // The name field must show whatever is saved under username; Start saved tester there.
            Assert.Equal(PlayerPrefs.GetString("username", null), Scenes.NameField.text);
        }

        [Fact]
        public void TypedNameIsSavedAndThereAtTheNextStart()
        {
            TheGame.Start();
            Commands.Run("type alice");
            Application.persistentDataPath = TheGame.DataFolder;
            Assert.Equal("alice", PlayerPrefs.GetString("username", null));
            // Reloading the Test scene starts the connect screen afresh, so the name field must be
            // filled from the saved value rather than from the earlier typing.
            EngineLoop.loadScene("Test");
            Frames.Until(() => TheGame.Screen == "ConnectScreen");
            Frames.Run(0.2f);
            Assert.Equal("alice", Scenes.NameField.text);
            // Types the starting name back so later tests still find tester saved.
            Commands.Run("type tester");
        }

        [Fact]
        public void SinglePlayerMatchEndsOnTheGameOverScreenAndGoesBackToTheMenu()
        {
            TheGame.Start();
            PlayToGameOver();
            var stats = Scenes.BoardStats;
            Assert.True(stats.otherPlayer.Points <= 0);
            // The winner text is built from the current player's name and points; for example,
            // tester with 35 points gives "tester wins with 35 points!".
            Assert.Equal(stats.currentPlayer.Username + " wins with " + stats.currentPlayer.Points + " points!", TheGame.Label("WinnerText"));
            Commands.Run("click menu");
            Frames.Run(0.5f);
            Assert.Equal("ConnectScreen", TheGame.Screen);
        }

        [Fact]
        public void FighterAttackingAgainOnItsWayBackStillReturnsHome()
        {
            TheGame.Start();
            Commands.Run("click single");
            Frames.Until(() => TheGame.Screen == "GameplayScreen");
            Fighter left = null, right = null;
            foreach (var f in EngineLoop.findAll<Fighter>())
            {
                if (f.name == "LeftFighter") left = f;
                if (f.name == "RightFighter") right = f;
            }
            var home = left.transform.position;
            // The fighter attacks, its attack end fires, and 0.1 s later it attacks again while it
            // is on its way back. After the second end and half a second of frames, it must stand
            // at its starting position.
            left.AttackWithEnemy(right, 5);
            Frames.Run(0.5f);
            EventsController.TriggerOnAttackEndEvent();
            Frames.Run(0.1f);
            left.AttackWithEnemy(right, 5);
            Frames.Run(0.5f);
            EventsController.TriggerOnAttackEndEvent();
            Frames.Run(0.5f);
            Assert.True(left.transform.position == home);
        }

        [Fact]
        public void EscapeQuitsOnConnectLeavesPlayAndGameOver()
        {
            TheGame.Start();
            bool quit = false;
            // Quitting is replaced by a flag, so Escape on the connect screen records a quit
            // instead of ending the run.
            Application.onQuit = () => quit = true;
            Commands.Run("key escape");
            Frames.Run(0.2f);
            Assert.True(quit);

            Commands.Run("click single");
            Frames.Until(() => TheGame.Screen == "GameplayScreen");
            Commands.Run("key escape");
            Frames.Run(0.2f);
            Assert.Equal("ConnectScreen", TheGame.Screen);

            // The game-over screen is forced directly, without playing a match, to check Escape
            // there.
            ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.gameoverScreen);
            Commands.Run("key escape");
            Frames.Run(0.2f);
            Assert.Equal("ConnectScreen", TheGame.Screen);
        }

        [Fact]
        public void AnalyticsEventsAtGameStartAndGameOverCarryTheVersion()
        {
            TheGame.Start();
            // The whole match runs inside Output, so both analytics lines must be printed during
            // it. They are compared as plain text, including the field order and level 0.
            string output = Output(PlayToGameOver);
            Assert.Contains("[analytics] game_start {single_player=1, version=1.0.0}", output);
            Assert.Contains("[analytics] game_over level 0 {single_player=1, version=1.0.0}", output);
        }
    }
}

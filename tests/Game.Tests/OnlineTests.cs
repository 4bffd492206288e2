/*
 * Tests online play against a GameServer.Server that each test starts on TheGame.ServerPort and
 * stops in a finally. A partner is either a Player, which wraps the game's own Connector and
 * records what its callbacks report, or a RawClient, which writes protocol bytes by hand so a test
 * can send exactly the frames it needs, including malformed or tightly packed ones.
 * ConnectAndExpect presses the game's connect button, optionally runs a partner, and waits until
 * the connect screen shows a given error text.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using BubbleEngine;
using Host;
using nlib;
using Xunit;

namespace Game.Tests
{
    /// <summary>Online play against the match server stand-in, on this machine.</summary>
    public class OnlineTests
    {
        /// <summary>A partner that speaks the protocol by hand.</summary>
        class RawClient : IDisposable
        {
            /// <summary>
            /// A plain IPv4 TCP socket that reaches the game server at localhost on the shared test
            /// port.
            /// </summary>
            readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            public RawClient(string name)
            {
                socket.Connect("localhost", TheGame.ServerPort);
                var n = Encoding.UTF8.GetBytes(name);
                // The join frame is the bytes 1 and 1, then one length byte, then the UTF-8 name.
                // For example, "ben" goes out as 1, 1, 3 followed by the three name bytes.
                Send(new byte[] { 1, 1, (byte)n.Length }.Concat(n).ToArray());
            }

            public void Send(params byte[] data) { socket.Send(data); }

            public byte[] Read(int count)
            {
                var buf = new byte[count];
                // Receive may return fewer bytes than asked for, so the loop keeps reading until
                // exactly count bytes have arrived, blocking the test thread meanwhile.
                for (int got = 0; got < count;) got += socket.Receive(buf, got, count - got, SocketFlags.None);
                return buf;
            }

            /// <summary>Answers the seed handshake and reads START.</summary>
            public void JoinWaitingPlayer()
            {
                // The first frame must start with 6. Its second byte plus 4 more bytes are then
                // skipped; for example, a head of 6, 2 discards the next six bytes.
                var head = Read(2);
                Assert.Equal(6, head[0]);
                Read(head[1] + 4);
                // Replies with the single byte 5, then requires the next frame to start with 8.
                Send(5);
                Assert.Equal(8, Read(2)[0]);
            }

            public void Dispose() { socket.Close(); }
        }

        static GameServer.Server Server(int version = 1)
        {
            // The version lets a test run a server on another protocol version, as the update test
            // does with 2 against the default 1.
            var server = new GameServer.Server(TheGame.ServerPort, version);
            server.Start();
            return server;
        }

        static void ConnectAndExpect(string message, Action partner = null)
        {
            Commands.Run("click connect");
            Frames.Run(0.5f);
            // The partner runs after half a second of frames, while the game is already
            // connecting. It runs on the test thread, so any frames it steps also drive the game.
            partner?.Invoke();
            // Waits up to 10 real seconds for the connect screen with exactly this ErrorText; any
            // other text keeps it waiting until the timeout.
            Frames.Until(() => TheGame.Screen == "ConnectScreen" && TheGame.Label("ErrorText") == message, 10);
        }

        class Player
        {
            public EngineManager engine;
            public string other;
            public bool? first;
            public bool invalid;
            public Connector connector;

            public Player(string name)
            {
                // The callbacks store the engine, the partner's name and the first-turn flag, and
                // the last one sets invalid. The other three callbacks do nothing.
                connector = new Connector(name, e => engine = e, n => other = n, f => first = f, e => { }, () => { }, () => { }, () => invalid = true);
            }
        }

        [Fact]
        public void TwoPlayersArePairedOnOneBoardAndAMoveIsReplayedOnTheOtherSide()
        {
            TheGame.Start();
            var server = Server();
            try
            {
                var anna = new Player("anna");
                // Anna's engine arrives before Ben connects, so Ben joins a player who is already
                // waiting.
                Frames.Until(() => anna.engine != null);
                var ben = new Player("ben");
                Frames.Until(() => ben.engine != null && anna.other != null && ben.other != null && anna.first != null && ben.first != null);
                // The pairing is checked: both sides share one seed, each sees the other's name,
                // and they disagree on who moves first.
                Assert.Equal(anna.engine.getSeed(), ben.engine.getSeed());
                Assert.Equal("ben", anna.other);
                Assert.Equal("anna", ben.other);
                Assert.NotEqual(anna.first, ben.first);

                bool ready = false;
                // The engines are initialized one after the other, with Ben's started from Anna's
                // completion callback.
                anna.engine.initEngine(() => ben.engine.initEngine(() => ready = true));
                Frames.Until(() => ready);
                GameBoardChangeSet replayed = null;
                // On Ben's engine, player 1 is Anna's side; its board-change listener fires when
                // her move is replayed there.
                ben.engine.getPlayer(1).setOnGameBoardChangedListener(set => replayed = set);

                var mine = anna.engine.getPlayer(0);
                // Both sides use a 5-row by 7-column board. LegalSwap scans cells in order and
                // returns the first neighbouring pair that forms a run of three.
                var swap = TheGame.LegalSwap(mine.getBoardObjects(), 5, 7);
                // ok must be true for the swap to count. mustCommit is not read, because the test
                // commits in any case.
                mine.changePos((byte)swap[0], (byte)swap[1], out bool ok, out bool mustCommit);
                Assert.True(ok);
                mine.commitChanges(set => { });
                Frames.Until(() => replayed != null);
                Assert.NotEmpty(replayed.getChanges());
                // After the replay, both copies of Anna's board must hold the same types cell by
                // cell.
                Assert.Equal(mine.getBoardObjects().Select(o => o.type), ben.engine.getPlayer(1).getBoardObjects().Select(o => o.type));
                anna.connector.disconnect();
                ben.connector.disconnect();
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void MoveReadTogetherWithTheNextFrameIsReplayedWhole()
        {
            TheGame.Start();
            var server = Server();
            try
            {
                var anna = new Player("anna");
                Frames.Until(() => anna.engine != null);
                var ben = new RawClient("ben");
                ben.JoinWaitingPlayer();
                bool ready = false;
                anna.engine.initEngine(() => ready = true);
                Frames.Until(() => ready);
                GameBoardChangeSet replayed = null;
                anna.engine.getPlayer(1).setOnGameBoardChangedListener(set => replayed = set);

                // Ben moves and leaves; the OTHER_DISCONNECT code, 7, is read before the move is
                // applied. The pair is sent so that cell 7 and its second cell are no swap.
                var swap = TheGame.LegalSwap(anna.engine.getPlayer(1).getBoardObjects(), 5, 7);
                // For example, with a swap of 3 and 4, second is 3 and the first cell sent is 3 +
                // 4 - 3 = 4, so the frame is 9, 2, 4, 3.
                int second = swap.Contains(7) ? 7 : swap.First(p => p != 0 && p != 8 && p != 14);
                // A move frame is code 9, a length of 2 and two cell indexes; taking the sum minus
                // second gives the pair's other cell.
                ben.Send(9, 2, (byte)(swap[0] + swap[1] - second), (byte)second);
                // The socket is closed right after the move, and the test sleeps in real time
                // without stepping frames, so the move and the disconnect reach the game together.
                ben.Dispose();
                System.Threading.Thread.Sleep(500);
                // Either a replay or the invalid flag ends the wait. invalid must stay false, and
                // the replay must carry changes, showing the whole move was applied.
                Frames.Until(() => replayed != null || anna.invalid);
                Assert.False(anna.invalid);
                Assert.NotEmpty(replayed.getChanges());
                anna.connector.disconnect();
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void NoServerShowsTheConnectionError()
        {
            TheGame.Start();
            // No server is started here, so nothing listens on the port and connecting fails.
            ConnectAndExpect("There was a problem with internet connection! Please, try again!");
        }

        [Fact]
        public void ServerWithAnotherProtocolAsksForAnUpdate()
        {
            TheGame.Start();
            var server = Server(2);
            // A server on version 2 against the game's version must produce the update message.
            try { ConnectAndExpect("Old protocol, we need to update"); }
            finally { server.Stop(); }
        }

        [Fact]
        public void PartnerLeavingShowsOtherPlayerDisconnected()
        {
            TheGame.Start();
            var server = Server();
            try
            {
                ConnectAndExpect("Other player disconnected", () =>
                {
                    // Disposal at the end of the lambda closes Ben's socket once the game shows
                    // him on the gameplay screen, and that close is what the connect screen then
                    // reports.
                    using var partner = new RawClient("ben");
                    partner.JoinWaitingPlayer();
                    Frames.Until(() => TheGame.Screen == "GameplayScreen" && Scenes.BoardStats.otherPlayer.Username == "ben");
                });
                // A later single-player game over finds the connection closed and sends nothing.
                ServerController.Instance.OnGameOver();
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void MoveOfOddLengthShowsInvalidMove()
        {
            TheGame.Start();
            var server = Server();
            try
            {
                RawClient partner = null;
                ConnectAndExpect("Invalid move", () =>
                {
                    partner = new RawClient("ben");
                    partner.JoinWaitingPlayer();
                    Frames.Until(() => TheGame.Screen == "GameplayScreen");
                    // A move frame with length 1 carries a single cell byte, which cannot form a
                    // pair, so the game must show Invalid move.
                    partner.Send(9, 1, 3);
                });
                // The partner is disposed only after the message has shown, keeping its socket
                // open until then.
                partner.Dispose();
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void EscapeCancelsLoadingAndIsIgnoredWhileTheAdShows()
        {
            TheGame.Start();
            var server = Server();
            try
            {
                Commands.Run("click connect");
                // Escape is pressed while LoadingScreen shows, before any partner joins, and must
                // lead back to the connect screen.
                Frames.Until(() => TheGame.Screen == "LoadingScreen");
                Commands.Run("key escape");
                Frames.Run(0.2f);
                Assert.Equal("ConnectScreen", TheGame.Screen);
            }
            finally { server.Stop(); }

            // This part runs after the server has stopped. Escape on a forced ads screen must
            // leave the game there, and the game-over screen must follow within 3 seconds without
            // further input.
            GCore.get().onGameStarted();
            Frames.Run(0.5f);
            ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.adsScreen);
            Frames.Run(0.3f);
            Commands.Run("key escape");
            Frames.Run(0.2f);
            Assert.Equal("AdsScreen", TheGame.Screen);
            Frames.Until(() => TheGame.Screen == "GameOverScreen", 3);
        }
    }
}

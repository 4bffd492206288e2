/*
 * Connects to a game server over TCP, runs a binary protocol with it on the connecting background
 * task and hands each event to the caller's callbacks through ThreadBehaviour.run. connect opens
 * the socket with a timeout. onClientConnected sends the hello frame, then beginRead loops over
 * framed commands until the connection ends. The socket field and inConnect are shared between
 * that reader and the callers of sendGameOver, disconnect and the local player's move listener.
 * The socket field is set only once the server reports waiting or sends a seeded handshake. Every
 * frame starts with one command byte; lengths are single bytes and the seed is a 4-byte big-endian
 * integer.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using NativeComm.util;
using System.Text;
using BubbleEngine;
using UnityEngine;
using UnityEngine.Networking;

namespace nlib
{
    public class Connector
    {
        // The server can be set through GAME_SERVER_HOST and GAME_SERVER_PORT.
        static readonly string HOST = Environment.GetEnvironmentVariable("GAME_SERVER_HOST") ?? "dev.gameserver.example";
        /// <summary>
        /// int.Parse throws while the type initializes if GAME_SERVER_PORT holds anything but a
        /// number.
        /// </summary>
        static readonly int PORT = int.Parse(Environment.GetEnvironmentVariable("GAME_SERVER_PORT") ?? "4421");

        const int PROTOCOL_VERSION = 1;

        const int CONNECTION_OK = 1;
        const int CONNECTION_DISCONNECTED = 2;
        const int CONNECTION_NEEDS_UPDATE = 3;

        /// <summary>
        /// Command codes are the first byte of every frame in both directions. CONNECTION_* values
        /// are only passed to the local status callback.
        /// </summary>
        const int COMM_CONNECT = 1;
        const int COMM_NEEDS_UPDATE = 2;
        const int COMM_WAITING = 3;
        const int COMM_DISCONNECT = 4;
        const int COMM_HANDSHAKE = 5;
        const int COMM_HANDSHAKE_SEED = 6;
        const int COMM_OTHER_DISCONNECT = 7;
        const int COMM_START = 8;
        const int COMM_MOVE = 9;
        const int COMM_GAME_OVER = 10;

        /// <summary>
        /// Stays null until the connection is confirmed OK, and is cleared again by disconnect or a
        /// read failure; sendData with a null socket sends nothing.
        /// </summary>
        volatile Socket socket;
        /// <summary>
        /// Guards against a second connect while one is running; reset on connect error,
        /// needs-update, read failure or disconnect.
        /// </summary>
        volatile bool inConnect;

        readonly byte[] playerName;

        EngineManager game;

        readonly Action<EngineManager> onWaiting;
        readonly Action<string> onOtherPlayerName;
        readonly Action onOtherDisconnected;
        readonly Action<bool> onGameStart;
        readonly Action onInvalidData;

        /// <summary>
        /// Makes CONNECTION_OK fire at most once per Connector, on the first COMM_WAITING or
        /// COMM_HANDSHAKE_SEED.
        /// </summary>
        bool connectionStatusSentOk;

        /// <summary>
        /// Starts connecting at once. A dropped connection reaches onConnError with null, and a
        /// failed connect reaches it with the exception.
        /// </summary>
        public Connector(string playerName, Action<EngineManager> onWaiting, Action<string> onOtherPlayerName, Action<bool> onGameStart, Action<Exception> onConnError, Action onNeedsUpdate, Action onOtherDisconnected, Action onInvalidData)
        {
            this.playerName = Encoding.UTF8.GetBytes(playerName);
            this.onWaiting = onWaiting;
            this.onOtherPlayerName = onOtherPlayerName;
            this.onOtherDisconnected = onOtherDisconnected;
            this.onGameStart = onGameStart;
            this.onInvalidData = onInvalidData;

            connect(status =>
            {
                switch (status)
                {
                    case CONNECTION_OK:
							break;
                    case CONNECTION_DISCONNECTED:
							onConnError(null);
                        break;
                    case CONNECTION_NEEDS_UPDATE:
							onNeedsUpdate();
                        break;
                }
            }, ex =>
            {
				onConnError(ex);
            });
        }

        
        /// <summary>
        /// Tells the server the game is over, then closes without also sending COMM_DISCONNECT.
        /// </summary>
        public void sendGameOver()
        {
            sendData(socket, new byte[] { COMM_GAME_OVER });
            disconnect(false);
        }

        void connect(Action<int> connectionStatus, Action<Exception> onError)
        {
            if (inConnect)
                return;
            inConnect = true;

            connect(HOST, PORT, 5000, s =>
            {
                onClientConnected(s, connectionStatus, onError);
            }, ex =>
            {
                ThreadBehaviour.run(() =>
                {
                    inConnect = false;
                    onError(ex);
                });
            });
        }

        /// <summary>
        /// Sends the hello frame and, on success, blocks in beginRead on the same task, so the
        /// whole session runs here.
        /// </summary>
        void onClientConnected(Socket s, Action<int> connectionStatus, Action<Exception> onError)
        {
            s.NoDelay = true;
            s.SendTimeout = 1000;

            try
            {
                // Layout is command, version, name length, name bytes; for a name "Ann" this is
                // the 6 bytes 1, 1, 3, 'A', 'n', 'n'.
                var buf = new byte[3 + playerName.Length];
                buf[0] = COMM_CONNECT;
                buf[1] = PROTOCOL_VERSION;
                buf[2] = (byte)playerName.Length;
                if (playerName.Length > 0)
                    Buffer.BlockCopy(playerName, 0, buf, 3, playerName.Length);
                sendData(s, buf);
            }
            catch (Exception ex)
            {
                ThreadBehaviour.run(() =>
                {
                    inConnect = false;
                    onError(ex);
                });
                return;
            }

            beginRead(s, connectionStatus, onError);
        }

        /// <summary>
        /// Turns big-endian wire bytes into host order in place; for example 00 00 01 02 becomes 02
        /// 01 00 00 on a little-endian host, which ToInt32 reads as 258.
        /// </summary>
        void convertBytes(byte[] buf, int index, int len)
        {
            if (BitConverter.IsLittleEndian)
                Array.Reverse(buf, index, len);
        }

        /// <summary>
        /// One shared 512-byte buffer holds each frame's payload, which is why move bytes are
        /// cloned before being posted. Any exception, including a closed connection, leaves the
        /// loop through the catch below.
        /// </summary>
        void beginRead(Socket s, Action<int> connectionStatus, Action<Exception> onError)
        {
            var buf = new byte[512];

            try
            {
                for (;;)
                {
                    readBytesFromSocket(s, buf, 1);

                    switch (buf[0])
                    {
                        // Closing the socket makes no status callback fire, because the socket
                        // field is left as it was and the method returns before the catch.
                        case COMM_OTHER_DISCONNECT:
                            s.Close();
                            ThreadBehaviour.run(() => onOtherDisconnected());
                            return;
                        case COMM_GAME_OVER:
                            s.Close();
							return;
                        // Clearing onError means the server's update request is reported only as
                        // CONNECTION_NEEDS_UPDATE, never also as an error.
                        case COMM_NEEDS_UPDATE:
                            onError = null;

                            ThreadBehaviour.run(() =>
                            {
                                inConnect = false;
                                connectionStatus(CONNECTION_NEEDS_UPDATE);
                            });

                            return;
                        // The first waiting frame promotes this socket to the shared field and
                        // clears onError, so later failures count as disconnections rather than
                        // connect errors.
                        case COMM_WAITING:
                            if (!connectionStatusSentOk)
                            {
                                onError = null;
                                socket = s;
                                connectionStatusSentOk = true;
                                ThreadBehaviour.run(() => connectionStatus(CONNECTION_OK));
                            }
                            // The four seed bytes arrive big-endian and are flipped before
                            // decoding.
                            readBytesFromSocket(s, buf, 4);
                            convertBytes(buf, 0, 4);
                            int seed = BitConverter.ToInt32(buf, 0);
                            handleNewGame(seed);


                            break;
                        case COMM_HANDSHAKE:
                        case COMM_HANDSHAKE_SEED:
                            {
                                // Both handshakes carry the opponent's name; only the seed variant
                                // also carries a seed and starts a new game.
                                bool isSeedHandshake = buf[0] == COMM_HANDSHAKE_SEED;
                                readBytesFromSocket(s, buf, 1);
                                int otherPlayerNameLength = buf[0];
                                string otherPlayerName = "";
                                if (otherPlayerNameLength > 0)
                                {
                                    readBytesFromSocket(s, buf, otherPlayerNameLength);
                                    otherPlayerName = Encoding.UTF8.GetString(buf, 0, otherPlayerNameLength);
                                }

                                if (isSeedHandshake)
                                {
                                    if (!connectionStatusSentOk)
                                    {
										onError = null;
                                        socket = s;
                                        connectionStatusSentOk = true;
                                        ThreadBehaviour.run(() => connectionStatus(CONNECTION_OK));
                                    }
                                    readBytesFromSocket(s, buf, 4);
                                    convertBytes(buf, 0, 4);
                                    int handshakeSeed = BitConverter.ToInt32(buf, 0);
                                    handleNewGame(handshakeSeed);
                                }

                                ThreadBehaviour.run(() => onOtherPlayerName(otherPlayerName));
                                Debug.Log("SEND BACK handshake, isSeedHandshake: " + isSeedHandshake);
                                // Every handshake, seeded or not, is answered with a plain
                                // COMM_HANDSHAKE.
                                sendData(s, new byte[] {COMM_HANDSHAKE});
                            }
                            break;
                        // The single payload byte is 1 when this client moves first.
                        case COMM_START:
                            readBytesFromSocket(s, buf, 1);
                            handleStart(buf[0]);
                            break;
                        case COMM_MOVE:
                            readBytesFromSocket(s, buf, 1);
                            int len = buf[0];
                            if (len > 0)
                                readBytesFromSocket(s, buf, len);
                            // The payload is len bytes of position pairs; a zero length stands for
                            // an empty move.
                            handleMove(len, (byte[])buf.Clone());
                            break;
                        default:
                            throw new Exception("Unknown command: " + buf[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                // onError is still set only if the connection never reached OK. After disconnect
                // has cleared the socket field, the close it causes reports nothing here.
                inConnect = false;
                if (onError != null)
                    ThreadBehaviour.run(() => onError(ex));
                else if (socket != null)
                {
                    socket = null;
                    ThreadBehaviour.run(() => connectionStatus(CONNECTION_DISCONNECTED));
                }
            }
        }

        /// <summary>
        /// Any bad incoming move ends the session and then notifies the caller.
        /// </summary>
        void onMoveError()
        {
            disconnect();
            onInvalidData();
        }

        /// <summary>
        /// buf is a copy of the reader's buffer, so later frames cannot overwrite it before the
        /// posted callback reads the move bytes.
        /// </summary>
        void handleMove(int len, byte[] buf)
        {
            ThreadBehaviour.run(() =>
            {
                // Player 1 is the remote opponent; player 0, wired in handleNewGame, is the local
                // one whose moves are sent out.
                var other = game.getPlayer(1);
                if (len == 0)
                    other.commitEmptyMove();
                else if (len % 2 != 0)
                    onMoveError();
                else
                {
                    bool forceSync = false;
                    // Each pair of bytes is one position. With len 4, changePos runs for (buf[0],
                    // buf[1]) and (buf[2], buf[3]), and the first illegal or throwing pair aborts
                    // without committing.
                    for (int i = 0; i < len; i += 2)
                    {
                        bool isPositionLegal = false;
                        try
                        {
                            other.changePos(buf[i], buf[i + 1], out isPositionLegal, out forceSync);
                        }
                        catch (Exception)
                        {
                            onMoveError();
                            return;
                        }
                        if (!isPositionLegal)
                        {
                            onMoveError();
                            return;
                        }
                    }
                    other.commitChanges(set => {});
                }
            });
        }

        void handleStart(byte isFirstPlayer)
        {
            ThreadBehaviour.run(() => onGameStart(isFirstPlayer == 1));
        }

        /// <summary>
        /// Each seed replaces the current engine with a fresh two-player game built from the same
        /// seed on both sides.
        /// </summary>
        void handleNewGame(int seed)
        {
            var settings = new GameBoardMeta(seed, 5, 7);
            game = new EngineManager(settings, 2);

            ThreadBehaviour.run(() =>
            {
                game.getPlayer(0).setOnMovesListener(onNewMove);
                onWaiting(game);
            });
        }

        /// <summary>
        /// Builds the frame that handleMove on the other side decodes; null or empty moves send
        /// length 0, which the peer treats as an empty move.
        /// </summary>
        void onNewMove(List<byte> moves)
        {
            int len = moves != null ? moves.Count : 0;
            var buf = new byte[2 + len]; // COMM_MOVE, CHAIN LENGTH, positions
            buf[0] = COMM_MOVE;
            buf[1] = (byte)len;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                    buf[i + 2] = moves[i];
            }
            sendData(socket, buf);
        }

        static void sendDataInternal(Socket s, byte[] data, int len)
        {
            if (!s.Connected)
                return;
            // The loop keeps going until Send has pushed all len bytes.
            int remaining = len, sent = 0;
            // Send may push fewer bytes than asked, so the offset advances by what was sent until
            // nothing remains.
            do
            {
                sent = s.Send(data, len - remaining, remaining, SocketFlags.None);
                remaining -= sent;
            } while (remaining > 0);
        }

        protected static void sendData(Socket s, byte[] data, int len)
        {
            // A connection closed by disconnect has no socket; like a disconnected one, it sends
            // nothing.
            if (s == null)
                return;
            // Locking on the socket keeps the reader's handshake replies and the move listener's
            // frames from interleaving.
            lock (s)
                sendDataInternal(s, data, len);
        }

        protected void sendData(Socket s, byte[] data)
        {
            sendData(s, data, data.Length);
        }

        /// <summary>
        /// Always fills buf from index 0 with exactly bytesToRead bytes. A Receive result of 0
        /// means the peer closed, and is raised as an exception that ends beginRead.
        /// </summary>
        protected void readBytesFromSocket(Socket s, byte[] buf, int bytesToRead)
        {
            int remaining = bytesToRead;
            do
            {
                int readResult = s.Receive(buf, bytesToRead - remaining, remaining, SocketFlags.None);
                if (readResult <= 0)
                    throw new Exception("Connection closed");
                remaining -= readResult;
            } while (remaining > 0);
		}

        public void disconnect()
        {
            disconnect(true);
        }

        void disconnect(bool sendDisconnectCommand)
        {
            var c = socket;
            if (c == null)
                return;
            // Clearing the field before closing makes the reader's catch stay silent and makes
            // later sends no-ops.
            socket = null;
            try
            {
                if (sendDisconnectCommand)
                    sendData(c, new byte[]{COMM_DISCONNECT});
                c.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // ignored
            }
            c.Close();
            inConnect = false;
        }

        static void connect(string host, int port, int timeout, Action<Socket> onClientConnected, Action<Exception> onError)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            bool connected = false;

            // The using block disposes the socket only when startConnection returns, which
            // includes the whole beginRead session.
            WSA.util.BGTask.Run(() =>
            {
                using (s)
                    startConnection(s, host, port, onClientConnected, onError, out connected);
            });

            // A watchdog closes the socket if it is still unconnected after timeout milliseconds
            // (5000 from the instance connect), which makes the blocking Connect fail into
            // onError.
            WSA.util.BGTask.Run(() => WSA.util.BGTask.ThreadSleep(timeout, () =>
            {
                if (!connected)
                    s.Close();
            }));
        }

        

        static void startConnection(Socket s, string host, int port, Action<Socket> onClientConnected, Action<Exception> onError, out bool connected)
        {
            try
            {
                s.Connect(host, port);
            }
            catch (Exception ex)
            {
                connected = false;
                onError(ex);
                return;
            }
            // connected is set before onClientConnected runs, so the watchdog leaves an
            // established session open.
            connected = true;

            onClientConnected(s);
        }
    }
}

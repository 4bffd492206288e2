// Stand-in for the game's match server (a game's server is not rebuilt): it speaks the protocol
// nlib.Connector speaks, one-byte codes, and pairs clients two by two. A client whose protocol
// version differs gets NEEDS_UPDATE; the first waits with a seed; the next is paired with it,
// both build their boards from that seed and learn the other's name; after both handshakes each
// gets START, the waiting one as first player. Moves are relayed; a disconnect or a closed socket
// tells the partner; game over is passed on and ends the pair.
// Usage: dotnet run --project stubs/GameServer -- [port, default 4421] [protocol version, default 1]
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GameServer
{
    public class Server
    {
        const byte COMM_CONNECT = 1, COMM_NEEDS_UPDATE = 2, COMM_WAITING = 3, COMM_DISCONNECT = 4, COMM_HANDSHAKE = 5,
            COMM_HANDSHAKE_SEED = 6, COMM_OTHER_DISCONNECT = 7, COMM_START = 8, COMM_MOVE = 9, COMM_GAME_OVER = 10;

        readonly TcpListener listener;
        readonly int protocolVersion;
        readonly Random random = new Random();
        readonly object pairing = new object();
        Client waiting;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public Server(int port, int protocolVersion)
        {
            this.protocolVersion = protocolVersion;
            listener = new TcpListener(IPAddress.Any, port);
        }

        public static void Main(string[] args)
        {
            var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 4421, args.Length > 1 ? int.Parse(args[1]) : 1);
            server.Start();
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens and accepts in the background.</summary>
        public void Start()
        {
            listener.Start();
            log("listening on port " + Port + ", protocol version " + protocolVersion);
            new Thread(() =>
            {
                try
                {
                    for (;;)
                    {
                        var socket = listener.AcceptSocket();
                        socket.NoDelay = true;
                        new Thread(() => serve(new Client(socket))) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        static void log(string s)
        {
            Console.WriteLine("[server] " + s);
        }

        class Client
        {
            public readonly Socket socket;
            public string name;
            public byte[] nameBytes;
            public Client partner;
            public bool handshaken;
            public bool waited;
            public int seed;

            public Client(Socket socket)
            {
                this.socket = socket;
            }

            public void read(byte[] buf, int len)
            {
                for (int got = 0; got < len;)
                {
                    int n = socket.Receive(buf, got, len - got, SocketFlags.None);
                    if (n <= 0) throw new SocketException((int)SocketError.ConnectionReset);
                    got += n;
                }
            }

            public void send(params byte[] data)
            {
                try
                {
                    lock (socket) socket.Send(data);
                }
                catch (Exception)
                {
                    // the reader of this client reports its loss
                }
            }
        }

        static byte[] seedBytes(int seed)
        {
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(seed));
        }

        static byte[] frame(byte code, byte[] name, byte[] seed)
        {
            var f = new byte[2 + name.Length + (seed == null ? 0 : 4)];
            f[0] = code;
            f[1] = (byte)name.Length;
            Buffer.BlockCopy(name, 0, f, 2, name.Length);
            if (seed != null) Buffer.BlockCopy(seed, 0, f, 2 + name.Length, 4);
            return f;
        }

        void serve(Client c)
        {
            var buf = new byte[256];
            try
            {
                c.read(buf, 3);
                if (buf[0] != COMM_CONNECT) throw new Exception("expected CONNECT, got " + buf[0]);
                int version = buf[1];
                c.nameBytes = new byte[buf[2]];
                c.read(c.nameBytes, c.nameBytes.Length);
                c.name = Encoding.UTF8.GetString(c.nameBytes);
                if (version != protocolVersion)
                {
                    log(c.name + " has protocol version " + version + ": needs update");
                    c.send(COMM_NEEDS_UPDATE);
                    c.socket.Close();
                    return;
                }
                pair(c);
                for (;;)
                {
                    c.read(buf, 1);
                    switch (buf[0])
                    {
                        case COMM_HANDSHAKE:
                            handshake(c);
                            break;
                        case COMM_MOVE:
                            c.read(buf, 1);
                            int len = buf[0];
                            var move = new byte[2 + len];
                            move[0] = COMM_MOVE;
                            move[1] = (byte)len;
                            c.read(buf, len);
                            Buffer.BlockCopy(buf, 0, move, 2, len);
                            log(c.name + " moved (" + len + " bytes)");
                            c.partner?.send(move);
                            break;
                        case COMM_GAME_OVER:
                            log(c.name + ": game over");
                            end(c)?.send(COMM_GAME_OVER);
                            return;
                        case COMM_DISCONNECT:
                            throw new Exception("disconnected");
                        default:
                            throw new Exception("unknown command " + buf[0]);
                    }
                }
            }
            catch (Exception e)
            {
                log((c.name ?? "client") + " left: " + e.Message);
                lock (pairing)
                {
                    if (waiting == c) waiting = null;
                }
                end(c)?.send(COMM_OTHER_DISCONNECT);
            }
        }

        void pair(Client c)
        {
            lock (pairing)
            {
                if (waiting == null)
                {
                    waiting = c;
                    c.waited = true;
                    c.seed = random.Next(int.MinValue, int.MaxValue);
                    log(c.name + " waits, seed " + c.seed);
                    var f = new byte[5];
                    f[0] = COMM_WAITING;
                    Buffer.BlockCopy(seedBytes(c.seed), 0, f, 1, 4);
                    c.send(f);
                    return;
                }
                var first = waiting;
                waiting = null;
                first.partner = c;
                c.partner = first;
                log(first.name + " paired with " + c.name);
                c.send(frame(COMM_HANDSHAKE_SEED, first.nameBytes, seedBytes(first.seed)));
                first.send(frame(COMM_HANDSHAKE, c.nameBytes, null));
            }
        }

        void handshake(Client c)
        {
            lock (pairing)
            {
                c.handshaken = true;
                var p = c.partner;
                if (p == null || !p.handshaken) return;
                // The one that waited plays first.
                bool cFirst = c.waited;
                c.send(COMM_START, (byte)(cFirst ? 1 : 0));
                p.send(COMM_START, (byte)(cFirst ? 0 : 1));
                log("started: " + (cFirst ? c.name : p.name) + " plays first");
            }
        }

        /// <summary>Ends the client's pair and closes it; returns the partner it had.</summary>
        Client end(Client c)
        {
            Client p;
            lock (pairing)
            {
                p = c.partner;
                if (p != null) p.partner = null;
                c.partner = null;
            }
            c.socket.Close();
            return p;
        }
    }
}

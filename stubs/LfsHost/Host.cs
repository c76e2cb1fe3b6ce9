// Stand-in for a Live for Speed host's InSim port, not the game: it keeps the host's connections,
// players, track and layout, answers the program's requests, prints what the program says, and
// turns typed commands into the packets the matching event would make a real host send.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LfsHost
{
    public class Host
    {
        public const string Usage = "Commands: join UCID USERNAME NICKNAME [admin] | leave UCID | rename UCID NICKNAME | "
            + "player PLID UCID CAR | spectate PLID | takeover PLID UCID | say UCID TEXT | track CODE | "
            + "layout NAME OBJECTS | clear | car PLID X Y SPEED DIRECTION HEADING";

        class Connection
        {
            public string UName;
            public string PName;
            public bool Admin;
        }

        class Player
        {
            public byte UCID;
            public string Car;
        }

        // UCID 0 is the host itself, which has no login name.
        readonly Dictionary<byte, Connection> connections = new Dictionary<byte, Connection>
        {
            [0] = new Connection { UName = "", PName = "Host", Admin = true }
        };
        readonly Dictionary<byte, Player> players = new Dictionary<byte, Player>();
        string track = "BL1";
        string layout = "";
        ushort objects;
        char prefix;

        readonly TcpListener listener;
        readonly object sendLock = new object();
        readonly BlockingCollection<string> printed = new BlockingCollection<string>();
        NetworkStream stream;

        public Host(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public void Stop()
        {
            listener.Stop();
            stream?.Close();
        }

        // Returns the lines printed up to and including the next one that contains text.
        public string WaitFor(string text, int milliseconds = 5000)
        {
            var seen = new StringBuilder();
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (printed.TryTake(out string line, (int)Math.Max(0, (end - DateTime.Now).TotalMilliseconds)))
            {
                seen.AppendLine(line);
                if (line.Contains(text))
                    return seen.ToString();
            }
            throw new TimeoutException("'" + text + "' was not printed; printed:\n" + seen);
        }

        void Print(string line)
        {
            Console.WriteLine(line);
            printed.Add(line);
        }

        public void Command(string line)
        {
            string[] w = line.Split(' ');
            try
            {
                switch (w[0])
                {
                    case "join":
                        byte ucid = byte.Parse(w[1]);
                        connections[ucid] = new Connection { UName = w[2], PName = w[3], Admin = w.Length > 4 && w[4] == "admin" };
                        Send(Ncn(0, ucid));
                        break;
                    case "leave":
                        connections.Remove(byte.Parse(w[1]));
                        // The Total byte stays 0 here, while a real host sends the number of
                        // connections that remain.
                        Send(Packet(19, 8, 0, byte.Parse(w[1])));
                        break;
                    case "rename":
                        connections[byte.Parse(w[1])].PName = w[2];
                        byte[] cpr = Packet(20, 36, 0, byte.Parse(w[1]));
                        Put(cpr, 4, 24, w[2]);
                        Send(cpr);
                        break;
                    case "player":
                        byte plid = byte.Parse(w[1]);
                        players[plid] = new Player { UCID = byte.Parse(w[2]), Car = w[3] };
                        Send(Npl(0, plid));
                        break;
                    case "spectate":
                        players.Remove(byte.Parse(w[1]));
                        Send(Packet(23, 4, 0, byte.Parse(w[1])));
                        break;
                    case "takeover":
                        byte[] toc = Packet(31, 8, 0, byte.Parse(w[1]));
                        toc[4] = players[toc[3]].UCID;
                        toc[5] = players[toc[3]].UCID = byte.Parse(w[2]);
                        Send(toc);
                        break;
                    case "say":
                        Send(Mso(byte.Parse(w[1]), line.Substring(w[0].Length + w[1].Length + 2)));
                        break;
                    case "track":
                        track = w[1];
                        Send(Sta(0));
                        break;
                    case "layout":
                        objects = ushort.Parse(w[2]);
                        layout = w[1];
                        Send(Axi(0));
                        break;
                    case "clear":
                        layout = "";
                        objects = 0;
                        Send(Packet(3, 4, 0, 21));
                        break;
                    case "car":
                        // Sends one car, and only when the command is typed. A real host with
                        // ISF_MCI set sends MCI packets for all cars at the ISI interval.
                        byte[] mci = Packet(38, 32, 0, 1);
                        mci[8] = byte.Parse(w[1]);
                        BinaryPrimitives.WriteInt32LittleEndian(mci.AsSpan(12), int.Parse(w[2]));
                        BinaryPrimitives.WriteInt32LittleEndian(mci.AsSpan(16), int.Parse(w[3]));
                        BinaryPrimitives.WriteUInt16LittleEndian(mci.AsSpan(24), ushort.Parse(w[4]));
                        BinaryPrimitives.WriteUInt16LittleEndian(mci.AsSpan(26), ushort.Parse(w[5]));
                        BinaryPrimitives.WriteUInt16LittleEndian(mci.AsSpan(28), ushort.Parse(w[6]));
                        Send(mci);
                        break;
                    default:
                        Print(Usage);
                        break;
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException
                || e is ArgumentOutOfRangeException || e is KeyNotFoundException)
            {
                Print(Usage);
            }
        }

        /// <summary>
        /// This host never sends the keep-alive TINY_NONE that a real host sends at intervals.
        /// </summary>
        void Receive()
        {
            try
            {
                stream = listener.AcceptTcpClient().GetStream();
                while (true)
                {
                    byte[] header = new byte[4];
                    stream.ReadExactly(header);
                    byte[] packet = new byte[header[0] * 4];
                    header.CopyTo(packet, 0);
                    stream.ReadExactly(packet, 4, packet.Length - 4);
                    Handle(packet);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                Print("InSim connection closed");
            }
        }

        void Handle(byte[] p)
        {
            switch (p[1])
            {
                // Any admin password is accepted here, whereas a real host refuses an InSim client
                // whose password does not match its own.
                case 1:
                    prefix = (char)p[9];
                    Print("ISI admin password '" + Text(p, 12, 16) + "', flags " + BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(6))
                        + ", interval " + BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(10)) + ", prefix '" + prefix + "'");
                    break;
                case 3:
                    // Only four TINY requests get an answer here; a real host also answers others,
                    // such as TINY_PING with TINY_REPLY.
                    Print("TINY " + p[3] + " (ReqI " + p[2] + ")");
                    if (p[3] == 7)
                        Send(Sta(p[2]));
                    else if (p[3] == 13)
                        foreach (byte ucid in connections.Keys)
                            Send(Ncn(p[2], ucid));
                    else if (p[3] == 14)
                        foreach (byte plid in players.Keys)
                            Send(Npl(p[2], plid));
                    else if (p[3] == 20)
                        Send(Axi(p[2]));
                    break;
                // Chat lines and commands are only printed here; a real host shows the message or
                // runs the /command.
                case 13:
                case 39:
                    Print((p[1] == 13 ? "MST: " : "MSX: ") + Text(p, 4, p.Length - 4));
                    break;
                case 14:
                    Print("MTC to " + p[4] + ": " + Text(p, 8, p.Length - 8));
                    break;
            }
        }

        byte[] Sta(byte reqi)
        {
            byte[] sta = Packet(5, 28, reqi, 0);
            Put(sta, 20, 6, track);
            return sta;
        }

        byte[] Ncn(byte reqi, byte ucid)
        {
            byte[] ncn = Packet(18, 56, reqi, ucid);
            Put(ncn, 4, 24, connections[ucid].UName);
            Put(ncn, 28, 24, connections[ucid].PName);
            ncn[52] = (byte)(connections[ucid].Admin ? 1 : 0);
            ncn[53] = (byte)connections.Count;
            return ncn;
        }

        byte[] Npl(byte reqi, byte plid)
        {
            byte[] npl = Packet(21, 76, reqi, plid);
            npl[4] = players[plid].UCID;
            Put(npl, 8, 24, connections[npl[4]].PName);
            Put(npl, 40, 4, players[plid].Car);
            return npl;
        }

        byte[] Axi(byte reqi)
        {
            byte[] axi = Packet(43, 40, reqi, 0);
            BinaryPrimitives.WriteUInt16LittleEndian(axi.AsSpan(6), objects);
            Put(axi, 8, 32, layout);
            return axi;
        }

        // Msg is the sender's nickname, " : " and the typed text, which starts at TextStart.
        byte[] Mso(byte ucid, string text)
        {
            string name = connections[ucid].PName + " : ";
            int length = Math.Min(Encoding.Latin1.GetByteCount(name + text), 127);
            byte[] mso = Packet(11, 8 + (length + 4) / 4 * 4, 0, 0);
            mso[4] = ucid;
            mso[6] = (byte)(text.StartsWith(prefix) ? 2 : 1);
            mso[7] = (byte)name.Length;
            Put(mso, 8, length + 1, name + text);
            return mso;
        }

        static byte[] Packet(byte type, int length, byte reqi, byte third)
        {
            byte[] packet = new byte[length];
            packet[0] = (byte)(length / 4);
            packet[1] = type;
            packet[2] = reqi;
            packet[3] = third;
            return packet;
        }

        // A zero-terminated text field of length bytes.
        static void Put(byte[] packet, int offset, int length, string text)
        {
            Encoding.Latin1.GetBytes(text, 0, Math.Min(text.Length, length - 1), packet, offset);
        }

        static string Text(byte[] packet, int offset, int length)
        {
            return Encoding.Latin1.GetString(packet, offset, length).Split('\0')[0];
        }

        void Send(byte[] packet)
        {
            lock (sendLock)
                stream?.Write(packet);
        }
    }
}

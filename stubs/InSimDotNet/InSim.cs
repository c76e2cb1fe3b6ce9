// Stand-in for the InSimDotNet library: one InSim connection over TCP, speaking the packets that
// src/Program.cs sends and binds, by the layouts in shared/insim-packets.md.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using InSimDotNet.Packets;

namespace InSimDotNet
{
    [Flags]
    public enum InSimFlags : ushort
    {
        ISF_MSO_COLS = 8,
        ISF_MCI = 0x20,
    }

    public class InSimSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Admin { get; set; }
        public InSimFlags Flags { get; set; }
        public int Interval { get; set; }
        public char Prefix { get; set; }
    }

    public class InSimException : Exception
    {
        public InSimException(string message, Exception inner) : base(message, inner) { }
    }

    public class InSimErrorEventArgs : EventArgs
    {
        public InSimErrorEventArgs(Exception exception) => Exception = exception;

        public Exception Exception { get; }
    }

    public class InSim
    {
        // Packet type byte and decoder of each packet class that can be bound.
        static readonly Dictionary<Type, (byte Type, Func<byte[], object> Decode)> Decoders = new()
        {
            [typeof(IS_TINY)] = (3, b => new IS_TINY(b)),
            [typeof(IS_STA)] = (5, b => new IS_STA(b)),
            [typeof(IS_MSO)] = (11, b => new IS_MSO(b)),
            [typeof(IS_NCN)] = (18, b => new IS_NCN(b)),
            [typeof(IS_CNL)] = (19, b => new IS_CNL(b)),
            [typeof(IS_CPR)] = (20, b => new IS_CPR(b)),
            [typeof(IS_NPL)] = (21, b => new IS_NPL(b)),
            [typeof(IS_PLL)] = (23, b => new IS_PLL(b)),
            [typeof(IS_TOC)] = (31, b => new IS_TOC(b)),
            [typeof(IS_MCI)] = (38, b => new IS_MCI(b)),
            [typeof(IS_AXI)] = (43, b => new IS_AXI(b)),
        };

        readonly Dictionary<byte, Action<byte[]>> handlers = new Dictionary<byte, Action<byte[]>>();
        readonly object sendLock = new object();
        NetworkStream stream;

        public event EventHandler<InSimErrorEventArgs> InSimError;

        public void Bind<T>(Action<InSim, T> handler)
        {
            // Only the packet types listed above can be bound in this stub; any other type throws
            // KeyNotFoundException, whereas the library can bind every InSim packet.
            var (type, decode) = Decoders[typeof(T)];
            handlers.TryGetValue(type, out Action<byte[]> bound);
            handlers[type] = bound + (b => handler(this, (T)decode(b)));
        }

        public void Initialize(InSimSettings settings)
        {
            try
            {
                stream = new TcpClient(settings.Host, settings.Port).GetStream();
            }
            catch (SocketException e)
            {
                throw new InSimException("Cannot connect to " + settings.Host + ":" + settings.Port + ": " + e.Message, e);
            }

            byte[] isi = new byte[44];
            isi[0] = 44 / 4;
            isi[1] = 1;
            BinaryPrimitives.WriteUInt16LittleEndian(isi.AsSpan(6), (ushort)settings.Flags);
            isi[8] = 9;
            isi[9] = (byte)settings.Prefix;
            BinaryPrimitives.WriteUInt16LittleEndian(isi.AsSpan(10), (ushort)settings.Interval);
            Encoding.Latin1.GetBytes(settings.Admin, 0, Math.Min(settings.Admin.Length, 15), isi, 12);
            Write(isi);

            new Thread(Receive) { IsBackground = true }.Start();
        }

        public void Send(IS_TINY tiny)
        {
            Write(new byte[] { 1, 3, tiny.ReqI, (byte)tiny.SubT });
        }

        // A chat line or /command: IS_MST when it fits its 63 bytes, else the longer IS_MSX.
        public void Send(string message)
        {
            // Text is encoded as Latin-1 here, while the library converts strings with LFS's
            // code-page escapes, so characters outside Latin-1 come out differently.
            byte[] text = Encoding.Latin1.GetBytes(message);
            byte[] packet = new byte[text.Length < 64 ? 68 : 100];
            packet[0] = (byte)(packet.Length / 4);
            packet[1] = (byte)(text.Length < 64 ? 13 : 39);
            Array.Copy(text, 0, packet, 4, Math.Min(text.Length, packet.Length - 5));
            Write(packet);
        }

        // IS_MTC: a message shown to one connection (UCID) or player (PLID).
        public void Send(byte ucid, byte plid, string message)
        {
            byte[] text = Encoding.Latin1.GetBytes(message);
            int length = Math.Min(text.Length, 127);
            byte[] packet = new byte[8 + (length + 4) / 4 * 4];
            packet[0] = (byte)(packet.Length / 4);
            packet[1] = 14;
            packet[4] = ucid;
            packet[5] = plid;
            Array.Copy(text, 0, packet, 8, length);
            Write(packet);
        }

        // Sends come from the receive thread and from timers, so one packet is written at a time.
        void Write(byte[] packet)
        {
            lock (sendLock)
                stream.Write(packet);
        }

        /// <summary>
        /// In this stub, reading stops silently when the host closes the connection; the library
        /// raises its Disconnected event instead.
        /// </summary>
        void Receive()
        {
            try
            {
                while (true)
                {
                    byte[] header = new byte[4];
                    stream.ReadExactly(header);
                    byte[] packet = new byte[header[0] * 4];
                    header.CopyTo(packet, 0);
                    stream.ReadExactly(packet, 4, packet.Length - 4);

                    // The host's keep-alive TINY_NONE is answered in kind.
                    if (packet[1] == 3 && packet[3] == (byte)TinyType.TINY_NONE)
                        Send(new IS_TINY { SubT = TinyType.TINY_NONE });

                    if (!handlers.TryGetValue(packet[1], out Action<byte[]> handle))
                        continue;
                    try
                    {
                        handle(packet);
                    }
                    catch (Exception e)
                    {
                        InSimError?.Invoke(this, new InSimErrorEventArgs(e));
                    }
                }
            }
            catch (IOException)
            {
                // The host closed the connection: reading ends.
            }
        }
    }
}

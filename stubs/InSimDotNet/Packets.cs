// Stand-in for the InSimDotNet library: the InSim packets that src/Program.cs reads, decoded from
// the bytes received by the layouts in shared/insim-packets.md, with only the members it uses.
using System.Buffers.Binary;
using System.Text;

namespace InSimDotNet.Packets
{
    public enum TinyType : byte
    {
        TINY_NONE = 0,
        TINY_SST = 7,
        TINY_NCN = 13,
        TINY_NPL = 14,
        TINY_AXI = 20,
        TINY_AXC = 21,
    }

    public enum UserType : byte
    {
        MSO_SYSTEM,
        MSO_USER,
        MSO_PREFIX,
        MSO_O,
    }

    static class Field
    {
        // A zero-padded char[length] field, or zero-terminated text up to the packet's end.
        public static string Text(byte[] b, int offset, int length)
        {
            // Bytes are decoded as Latin-1 in this stub, whereas the library decodes LFS text with
            // its code-page escapes.
            int end = Array.IndexOf(b, (byte)0, offset, length);
            return Encoding.Latin1.GetString(b, offset, (end < 0 ? offset + length : end) - offset);
        }

        public static ushort Word(byte[] b, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(offset));

        public static int Int(byte[] b, int offset) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(offset));
    }

    public class IS_TINY
    {
        public byte ReqI;
        public TinyType SubT;

        public IS_TINY() { }

        internal IS_TINY(byte[] b)
        {
            ReqI = b[2];
            SubT = (TinyType)b[3];
        }
    }

    public class IS_STA
    {
        public string Track;

        internal IS_STA(byte[] b) => Track = Field.Text(b, 20, 6);
    }

    public class IS_MSO
    {
        public byte UCID;
        public UserType UserType;
        public byte TextStart;
        public string Msg;

        internal IS_MSO(byte[] b)
        {
            UCID = b[4];
            UserType = (UserType)b[6];
            TextStart = b[7];
            Msg = Field.Text(b, 8, b.Length - 8);
        }
    }

    public class IS_NCN
    {
        public byte ReqI;
        public byte UCID;
        public string UName;
        public string PName;
        public bool Admin;

        internal IS_NCN(byte[] b)
        {
            ReqI = b[2];
            UCID = b[3];
            UName = Field.Text(b, 4, 24);
            PName = Field.Text(b, 28, 24);
            Admin = b[52] == 1;
        }
    }

    public class IS_CNL
    {
        public byte UCID;

        internal IS_CNL(byte[] b) => UCID = b[3];
    }

    public class IS_CPR
    {
        public byte UCID;
        public string PName;

        internal IS_CPR(byte[] b)
        {
            UCID = b[3];
            PName = Field.Text(b, 4, 24);
        }
    }

    public class IS_NPL
    {
        public byte PLID;
        public byte UCID;
        public string PName;
        public string CName;

        internal IS_NPL(byte[] b)
        {
            PLID = b[3];
            UCID = b[4];
            PName = Field.Text(b, 8, 24);
            CName = Field.Text(b, 40, 4);
        }
    }

    public class IS_PLL
    {
        public byte PLID;

        internal IS_PLL(byte[] b) => PLID = b[3];
    }

    public class IS_TOC
    {
        public byte PLID;
        public byte NewUCID;

        internal IS_TOC(byte[] b)
        {
            PLID = b[3];
            NewUCID = b[5];
        }
    }

    public class IS_AXI
    {
        public byte ReqI;
        public ushort NumO;
        public string LName;

        internal IS_AXI(byte[] b)
        {
            ReqI = b[2];
            NumO = Field.Word(b, 6);
            LName = Field.Text(b, 8, 32);
        }
    }

    public class CompCar
    {
        public byte PLID;
        public int X;
        public int Y;
        public ushort Speed;
        public ushort Direction;
        public ushort Heading;

        internal CompCar(byte[] b, int at)
        {
            PLID = b[at + 4];
            X = Field.Int(b, at + 8);
            Y = Field.Int(b, at + 12);
            Speed = Field.Word(b, at + 20);
            Direction = Field.Word(b, at + 22);
            Heading = Field.Word(b, at + 24);
        }
    }

    public class IS_MCI
    {
        public CompCar[] Info;

        internal IS_MCI(byte[] b)
        {
            Info = new CompCar[b[3]];
            for (int i = 0; i < Info.Length; i++)
                Info[i] = new CompCar(b, 4 + 28 * i);
        }
    }
}

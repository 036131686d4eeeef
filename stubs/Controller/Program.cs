// Stand-in for the TELBEZO controller, a device that these machines lack. It answers the binary protocol that
// LorriRio's BinaryIP speaks, on 127.0.0.1 only: UDP 3000 (BinaryUDP), TCP 6000 (BinaryTCP) and the discovery
// request on UDP 21896. What it holds comes from controller.txt beside it (or the file named as the argument);
// writes change what later reads return. It runs until killed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LorriRio;

namespace ControllerStandIn
{
    class Table
    {
        public int type;
        public object[,] cells;
    }

    /// <summary>A reply status other than success: 101 file not found, 102 invalid register, 103 invalid type.</summary>
    class Refused : Exception
    {
        public byte status;
        public Refused(byte status) { this.status = status; }
    }

    unsafe class Controller
    {
        const int CAPTURE_DEPTH = BinaryConnection.QS4_CAPTURE_DEPTH;
        readonly Dictionary<int, uint> registers = new Dictionary<int, uint>();
        readonly Dictionary<int, Table> tables = new Dictionary<int, Table>();
        readonly Dictionary<string, List<object>> captures = new Dictionary<string, List<object>>();
        readonly List<List<object>> symbols = new List<List<object>>();
        readonly Dictionary<int, byte[]> axes = new Dictionary<int, byte[]>();
        int[] settings = new int[BinaryConnection.QS4_DATA_CAPTURES * 3];
        string guid = "";

        static Type TypeOf(int code)
        {
            switch (code)
            {
                case BinaryConnection.VARIANT_INTEGER: return typeof(int);
                case BinaryConnection.VARIANT_UINTEGER: return typeof(uint);
                case BinaryConnection.VARIANT_STRING: return typeof(string);
                case BinaryConnection.VARIANT_FLOAT: return typeof(float);
                case BinaryConnection.VARIANT_DOUBLE: return typeof(double);
                case BinaryConnection.VARIANT_BYTE: return typeof(byte);
            }
            throw new Refused(103);
        }

        static object As(object value, int type)
        {
            try { return Convert.ChangeType(value, TypeOf(type), CultureInfo.InvariantCulture); }
            catch (Exception e) when (!(e is Refused)) { throw new Refused(103); }
        }

        static List<object> Values(string[] f, int from, int type)
        {
            List<object> list = new List<object>();
            for (int i = from; i < f.Length; i++) list.Add(As(f[i], type));
            return list;
        }

        /// <summary>Reads the data file; see controller.txt for its lines.</summary>
        public void Load(string file)
        {
            Dictionary<string, int> typeNames = new Dictionary<string, int> {
                { "int", BinaryConnection.VARIANT_INTEGER }, { "uint", BinaryConnection.VARIANT_UINTEGER },
                { "string", BinaryConnection.VARIANT_STRING }, { "float", BinaryConnection.VARIANT_FLOAT },
                { "double", BinaryConnection.VARIANT_DOUBLE } };
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#")) continue;
                switch (f[0])
                {
                    case "table":
                        Table t = new Table();
                        t.type = typeNames[f[2]];
                        t.cells = new object[int.Parse(f[3]), int.Parse(f[4])];
                        List<object> cells = Values(f, 5, t.type);
                        for (int i = 0; i < t.cells.Length; i++)
                            t.cells[i / t.cells.GetLength(1), i % t.cells.GetLength(1)] = i < cells.Count ? cells[i] : As(0, t.type);
                        tables[int.Parse(f[1])] = t;
                        break;
                    case "capture":
                        bool io = f[1] == "io";
                        int skip = f[1] == "dt" ? 2 : 3;
                        captures[f[1] + (skip == 3 ? f[2] : "")] = Values(f, skip, io ? BinaryConnection.VARIANT_UINTEGER : BinaryConnection.VARIANT_DOUBLE);
                        break;
                    case "settings":
                        for (int i = 1; i < f.Length; i++) settings[i - 1] = int.Parse(f[i]);
                        break;
                    case "symbol":
                        List<object> s = new List<object> { int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]) };
                        s.AddRange(Chars(f[4]));
                        symbols.Add(s);
                        break;
                    case "guid":
                        guid = f[1];
                        break;
                    case "axis":
                        axes[int.Parse(f[1])] = Axis(f);
                        break;
                }
            }
        }

        static List<object> Chars(string s)
        {
            List<object> list = new List<object>();
            foreach (char c in s) list.Add((int)c);
            list.Add(0);
            return list;
        }

        /// <summary>
        /// 236 bytes laid out as VARIANT_MSB_AXIS_INFO_BLOCK from fields written as name=value[,value...]; an array
        /// field takes one value per element.
        /// </summary>
        static byte[] Axis(string[] f)
        {
            byte[] b = new byte[236];
            for (int i = 2; i < f.Length; i++)
            {
                string[] nv = f[i].Split('=');
                System.Reflection.FieldInfo fi = typeof(VARIANT_MSB_AXIS_INFO_BLOCK).GetField(nv[0]);
                object[] fixedBuffer = fi.GetCustomAttributes(typeof(System.Runtime.CompilerServices.FixedBufferAttribute), false);
                Type et = fixedBuffer.Length > 0 ? ((System.Runtime.CompilerServices.FixedBufferAttribute)fixedBuffer[0]).ElementType : fi.FieldType;
                int offset = (int)Marshal.OffsetOf(typeof(VARIANT_MSB_AXIS_INFO_BLOCK), nv[0]);
                foreach (string v in nv[1].Split(','))
                {
                    object value = Convert.ChangeType(v, et, CultureInfo.InvariantCulture);
                    byte[] bytes = et == typeof(byte) ? new byte[] { (byte)value } : (byte[])typeof(BitConverter)
                        .GetMethod("GetBytes", new Type[] { et }).Invoke(null, new object[] { value });
                    bytes.CopyTo(b, offset);
                    offset += bytes.Length;
                }
            }
            return b;
        }

        Table TableOf(int reg)
        {
            Table t;
            if (!tables.TryGetValue(reg, out t)) throw new Refused(102);
            return t;
        }

        static void CheckCell(Table t, int row, int col)
        {
            if (row < 0 || col < 0 || row >= t.cells.GetLength(0) || col >= t.cells.GetLength(1)) throw new Refused(102);
        }

        static T Read<T>(BinaryReader r)
        {
            byte[] b = r.ReadBytes(Marshal.SizeOf(typeof(T)));
            if (b.Length < Marshal.SizeOf(typeof(T))) throw new Refused(103);
            GCHandle h = GCHandle.Alloc(b, GCHandleType.Pinned);
            try { return (T)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(T)); }
            finally { h.Free(); }
        }

        static void Write<T>(BinaryWriter w, T value)
        {
            byte[] b = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle h = GCHandle.Alloc(b, GCHandleType.Pinned);
            try { Marshal.StructureToPtr(value, h.AddrOfPinnedObject(), false); }
            finally { h.Free(); }
            w.Write(b);
        }

        /// <summary>Answers one request frame; null (no answer) when it is no well-formed request.</summary>
        public byte[] Handle(byte[] frame, int length)
        {
            if (length < 13 || frame[0] != 4 || frame[4] != 20 || frame[length - 1] != 255) return null;
            int sum = 0;
            for (int i = 10; i < length - 2; i++) sum += frame[i];
            if (frame[length - 2] != (byte)~sum) return null;
            BinaryReader r = new BinaryReader(new MemoryStream(frame, 10, length - 12));
            MemoryStream data = new MemoryStream();
            byte status = 0;
            lock (this)
            {
                try { Dispatch(r, new BinaryWriter(data)); }
                catch (Refused e) { status = e.status; data.SetLength(0); }
                catch (EndOfStreamException) { status = 103; data.SetLength(0); }
            }
            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            w.Write(new byte[] { 4, 0, frame[2], frame[3], 21, 0 });
            w.Write((ushort)(2 + data.Length));
            w.Write((byte)1);
            w.Write(status);
            w.Write(data.ToArray());
            return reply.ToArray();
        }

        void Dispatch(BinaryReader r, BinaryWriter w)
        {
            byte code = r.ReadByte();
            switch (code)
            {
                case 9:     // get1
                    w.Write(Register(r.ReadUInt16()));
                    break;
                case 87:    // getN, getNX: a short list repeats its last register up to the count
                    int n = r.ReadByte();
                    List<int> regs = new List<int>();
                    while (r.BaseStream.Position + 2 <= r.BaseStream.Length) regs.Add(r.ReadUInt16());
                    if (regs.Count == 0) throw new Refused(102);
                    w.Write((byte)n);
                    for (int i = 0; i < n; i++) w.Write(Register(regs[Math.Min(i, regs.Count - 1)]));
                    break;
                case 11:    // put1
                    int reg = r.ReadUInt16();
                    registers[reg] = r.ReadUInt32();
                    break;
                case 91:    // getvprops
                    Table t = TableOf(r.ReadUInt16());
                    w.Write((short)0);
                    w.Write((short)t.cells.GetLength(1));
                    w.Write((short)t.cells.GetLength(0));
                    break;
                case 93:    // get1v
                    GetOne(r.ReadUInt16(), Read<VARIANT_STORAGE_HEADER>(r), w);
                    break;
                case 95:    // put1v
                    PutOne(r.ReadUInt16(), Read<VARIANT_STORAGE>(r));
                    break;
                case 109:   // getvector
                    GetBlock(r.ReadUInt16(), Read<VARIANT_STORAGE_BLOCK_HEADER>(r), w);
                    break;
                case 111:   // putvector
                    PutBlock(r.ReadUInt16(), Read<VARIANT_STORAGE_BLOCK>(r));
                    break;
                default:
                    throw new Refused(102);
            }
        }

        uint Register(int reg)
        {
            uint v;
            registers.TryGetValue(reg, out v);
            return v;
        }

        void GetOne(int reg, VARIANT_STORAGE_HEADER h, BinaryWriter w)
        {
            object value;
            int natural;
            if (reg == BinaryConnection.SPECIAL_QS4_OBJECT_REGISTER && h.row == BinaryConnection.QS4_OBJECT_NSYMBOLS)
            {
                value = symbols.Count;
                natural = BinaryConnection.VARIANT_INTEGER;
            }
            else
            {
                Table t = TableOf(reg);
                CheckCell(t, h.row, h.col);
                value = t.cells[h.row, h.col];
                natural = t.type;
            }
            VARIANT_STORAGE v = new VARIANT_STORAGE();
            v.type = h.type == BinaryConnection.VARIANT_ANY ? natural : h.type;
            v.row = h.row;
            v.col = h.col;
            value = As(value, v.type);
            switch (v.type)
            {
                case BinaryConnection.VARIANT_INTEGER: v.iValue = (int)value; break;
                case BinaryConnection.VARIANT_UINTEGER: v.uiValue = (uint)value; break;
                case BinaryConnection.VARIANT_FLOAT: v.fValue = (float)value; break;
                case BinaryConnection.VARIANT_DOUBLE: v.dValue = (double)value; break;
                case BinaryConnection.VARIANT_STRING:
                    byte[] s = Encoding.ASCII.GetBytes((string)value);
                    v.slength = (short)Math.Min(s.Length, BinaryIP.VARIANT_MAX_STRING);
                    for (int i = 0; i < v.slength; i++) v.sValue[i] = s[i];
                    break;
                default: throw new Refused(103);
            }
            w.Write((short)0);
            Write(w, v);
        }

        void PutOne(int reg, VARIANT_STORAGE v)
        {
            Table t = TableOf(reg);
            if (v.type != t.type) throw new Refused(103);
            CheckCell(t, v.row, v.col);
            switch (v.type)
            {
                case BinaryConnection.VARIANT_INTEGER: t.cells[v.row, v.col] = v.iValue; break;
                case BinaryConnection.VARIANT_UINTEGER: t.cells[v.row, v.col] = v.uiValue; break;
                case BinaryConnection.VARIANT_FLOAT: t.cells[v.row, v.col] = v.fValue; break;
                case BinaryConnection.VARIANT_DOUBLE: t.cells[v.row, v.col] = v.dValue; break;
                case BinaryConnection.VARIANT_STRING:
                    int len = 0;
                    while (len < BinaryIP.VARIANT_MAX_STRING && v.sValue[len] != 0) len++;
                    byte[] s = new byte[len];
                    for (int i = 0; i < len; i++) s[i] = v.sValue[i];
                    t.cells[v.row, v.col] = Encoding.ASCII.GetString(s);
                    break;
            }
        }

        /// <summary>
        /// The cells a block read walks, and their natural type. On the object register x is the object code, y the
        /// channel or symbol, and xinc the first capture sample; on a table, steps of (1,1) walk row by row from
        /// (x, y) and other steps move x and y by xinc and yinc.
        /// </summary>
        List<object> Cells(int reg, VARIANT_STORAGE_BLOCK_HEADER h, out int natural)
        {
            List<object> cells = new List<object>();
            natural = BinaryConnection.VARIANT_INTEGER;
            if (reg == BinaryConnection.SPECIAL_QS4_OBJECT_REGISTER)
            {
                switch (h.row)
                {
                    case BinaryConnection.QS4_OBJECT_CAPTURE_TIME_DELTAS:
                    case BinaryConnection.QS4_OBJECT_CAPTURE_IO:
                    case BinaryConnection.QS4_OBJECT_CAPTURE_DATA:
                        string key = h.row == BinaryConnection.QS4_OBJECT_CAPTURE_TIME_DELTAS ? "dt"
                            : (h.row == BinaryConnection.QS4_OBJECT_CAPTURE_IO ? "io" : "data") + h.col;
                        natural = h.row == BinaryConnection.QS4_OBJECT_CAPTURE_IO ? BinaryConnection.VARIANT_UINTEGER : BinaryConnection.VARIANT_DOUBLE;
                        List<object> buffer;
                        if (!captures.TryGetValue(key, out buffer)) buffer = new List<object>();
                        for (int i = h.rowInc; i < Math.Min(h.rowInc + h.numAccess, CAPTURE_DEPTH); i++)
                            cells.Add(i < buffer.Count ? buffer[i] : As(0, natural));
                        return cells;
                    case BinaryConnection.QS4_OBJECT_CAPTURE_SETTINGS:
                        foreach (int s in settings) cells.Add(s);
                        return cells;
                    case BinaryConnection.QS4_OBJECT_GET_SYMBOL:
                        if (h.col < 0 || h.col >= symbols.Count) throw new Refused(102);
                        return symbols[h.col];
                    case BinaryConnection.QS4_OBJECT_GET_SYMBOLTABLE_GUID:
                        return Chars(guid);
                }
                throw new Refused(102);
            }
            if (reg == BinaryConnection.QS4_MOTION_AXISMSB_INFO_REGISTER)
            {
                byte[] axis;
                if (!axes.TryGetValue(h.row, out axis)) throw new Refused(102);
                natural = BinaryConnection.VARIANT_BYTE;
                foreach (byte b in axis) cells.Add(b);
                return cells;
            }
            Table t = TableOf(reg);
            natural = t.type;
            int cols = t.cells.GetLength(1);
            bool rowByRow = h.rowInc == 1 && h.colInc == 1;
            for (int i = 0; i < h.numAccess; i++)
            {
                int row = rowByRow ? h.row + (h.col + i) / cols : h.row + i * h.rowInc;
                int col = rowByRow ? (h.col + i) % cols : h.col + i * h.colInc;
                if (row < 0 || col < 0 || row >= t.cells.GetLength(0) || col >= cols) break;
                cells.Add(t.cells[row, col]);
            }
            return cells;
        }

        void GetBlock(int reg, VARIANT_STORAGE_BLOCK_HEADER h, BinaryWriter w)
        {
            int natural;
            List<object> cells = Cells(reg, h, out natural);
            VARIANT_STORAGE_BLOCK b = new VARIANT_STORAGE_BLOCK();
            b.type = h.type == BinaryConnection.VARIANT_ANY ? natural : h.type;
            b.row = h.row;
            b.col = h.col;
            int count = Math.Min(Math.Min(cells.Count, h.numAccess), Capacity(b.type));
            for (int i = 0; i < count; i++)
            {
                object value = As(cells[i], b.type);
                switch (b.type)
                {
                    case BinaryConnection.VARIANT_INTEGER: b.ibValue[i] = (int)value; break;
                    case BinaryConnection.VARIANT_UINTEGER: b.uibValue[i] = (uint)value; break;
                    case BinaryConnection.VARIANT_FLOAT: b.fbValue[i] = (float)value; break;
                    case BinaryConnection.VARIANT_DOUBLE: b.dbValue[i] = (double)value; break;
                    case BinaryConnection.VARIANT_BYTE: b.ucbValue[i] = (byte)value; break;
                    default: throw new Refused(103);
                }
            }
            b.slength = (short)count;
            b.numAccess = count;
            w.Write((short)0);
            Write(w, b);
        }

        static int Capacity(int type)
        {
            if (type == BinaryConnection.VARIANT_DOUBLE) return BinaryIP.MAX_VARIANT_BLOCK_64BITS;
            if (type == BinaryConnection.VARIANT_BYTE) return BinaryIP.MAX_VARIANT_BLOCK_8BITS;
            return BinaryIP.MAX_VARIANT_BLOCK_32BITS;
        }

        void PutBlock(int reg, VARIANT_STORAGE_BLOCK b)
        {
            int n = Math.Min(b.numAccess, Capacity(b.type));
            object[] values = new object[Math.Max(n, 0)];
            for (int i = 0; i < values.Length; i++)
                switch (b.type)
                {
                    case BinaryConnection.VARIANT_INTEGER: values[i] = b.ibValue[i]; break;
                    case BinaryConnection.VARIANT_UINTEGER: values[i] = b.uibValue[i]; break;
                    case BinaryConnection.VARIANT_FLOAT: values[i] = b.fbValue[i]; break;
                    case BinaryConnection.VARIANT_DOUBLE: values[i] = b.dbValue[i]; break;
                    default: throw new Refused(103);
                }
            if (reg == BinaryConnection.SPECIAL_QS4_OBJECT_REGISTER && b.row == BinaryConnection.QS4_OBJECT_CAPTURE_SETTINGS)
            {
                if (b.type != BinaryConnection.VARIANT_INTEGER || values.Length != settings.Length) throw new Refused(103);
                for (int i = 0; i < values.Length; i++) settings[i] = (int)values[i];
                return;
            }
            Table t = TableOf(reg);
            if (b.type != t.type) throw new Refused(103);
            int cols = t.cells.GetLength(1);
            for (int i = 0; i < values.Length; i++)
            {
                int row = b.row + (b.col + i) / cols, col = (b.col + i) % cols;
                CheckCell(t, row, col);
                t.cells[row, col] = values[i];
            }
        }
    }

    static class Program
    {
        static readonly IPAddress loopback = IPAddress.Parse("127.0.0.1");

        static void Main(string[] args)
        {
            Controller c = new Controller();
            c.Load(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "controller.txt"));

            UdpClient udp = new UdpClient(new IPEndPoint(loopback, 3000));
            TcpListener tcp = new TcpListener(loopback, 6000);
            tcp.Start();
            UdpClient discovery = new UdpClient(new IPEndPoint(loopback, 21896));
            Start(() => ServeUdp(udp, c));
            Start(() => ServeDiscovery(discovery));
            Start(() => { while (true) { TcpClient client = tcp.AcceptTcpClient(); Start(() => ServeTcp(client, c)); } });
            Console.WriteLine("Controller stand-in listening on udp 127.0.0.1:3000, tcp 127.0.0.1:6000, discovery udp 127.0.0.1:21896");
            Thread.Sleep(Timeout.Infinite);
        }

        static void Start(ThreadStart work)
        {
            Thread t = new Thread(work);
            t.IsBackground = true;
            t.Start();
        }

        static void ServeUdp(UdpClient udp, Controller c)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] frame;
                try { frame = udp.Receive(ref from); }
                catch (SocketException) { continue; }     // a port-unreachable notice from an earlier reply
                byte[] reply = c.Handle(frame, frame.Length);
                if (reply != null) udp.Send(reply, reply.Length, from);
            }
        }

        static void ServeDiscovery(UdpClient udp)
        {
            byte[] answer = Encoding.ASCII.GetBytes("TELBEZO controller stand-in * Local 5300 \r\n");
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try { udp.Receive(ref from); udp.Send(answer, answer.Length, from); }
                catch (SocketException) { }
            }
        }

        static void ServeTcp(TcpClient client, Controller c)
        {
            using (client)
            using (NetworkStream s = client.GetStream())
            {
                try
                {
                    byte[] header = new byte[8];
                    while (Fill(s, header, 0, 8))
                    {
                        int length = header[6] + header[7] * 256;
                        byte[] frame = new byte[8 + length];
                        header.CopyTo(frame, 0);
                        if (!Fill(s, frame, 8, length)) return;
                        byte[] reply = c.Handle(frame, frame.Length);
                        if (reply != null) s.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        static bool Fill(Stream s, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = s.Read(buffer, offset, count);
                if (n <= 0) return false;
                offset += n;
                count -= n;
            }
            return true;
        }
    }
}

using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Threading;

namespace LorriRio
{
    /// <summary>
    /// Client side of the binary request and reply protocol. Each call builds one framed request,
    /// sends it, waits for one reply and checks it against the request's TID. Every exchange runs
    /// under lock(this), so requests and replies on one connection never interleave.
    /// </summary>
    public abstract class BinaryIP : BinaryConnection
    {
        #region Definiton of constants
        //VARIANT
        public const int VARIANT_MAX_STRING = 223;

        //Limits
        public const int MAX_VARIANT_BLOCK_8BITS = 1384;
        public const int MAX_VARIANT_BLOCK_32BITS = 346;
        public const int MAX_VARIANT_BLOCK_64BITS = 173;

        //Headers
        protected const byte major_version = 4;
        protected const byte minor_version = 0;
        protected const byte telbezo_request = 20;
        protected const byte telbezo_reply = 21;
        protected const byte spare = 0;
        protected const Int16 count = 0;
        protected const byte message_header = 1;
        protected const byte message_trailer = 255;
        protected const byte mcount = 0;

        //Message types
        protected const byte READ_NUMERIC_REGISTER_CODE = 9;
        protected const byte READN_NUMERIC_REGISTER_CODE = 87;
        protected const byte WRITE_NUMERIC_REGISTER_CODE = 11;
        protected const byte MSG_GET_VPROPERTIES = 91;//$5b
        protected const byte MSG_GET_VREGISTER = 93;//$5d
        protected const byte MSG_SET_VREGISTER = 95;//$5f
        protected const byte MSG_GET_VREGISTER_BLOCK = 109;//$6d
        protected const byte MSG_PUT_VREGISTER_BLOCK = 111;//$6f;
		private const bool useoptimized = true;
        #endregion
        #region Private data

        private UInt16 _TID = 0;

        #endregion
        #region Methods

        //Gets a new TID.  Described in protocol specifications.
        internal virtual UInt16 TID
        {
            get
            {
                lock (this)
                {
                    // TIDs run 1 to 8191, then 0, then start again at 1. When the counter passes
                    // 2^13 - 1 = 8191 it is reset to 0. The lock keeps two threads from getting
                    // the same TID.
                    if (++_TID > 8191)
                        _TID = 0;
                    return _TID;
                }
            }
        }

        //Methods for IO streams

        internal abstract byte[] readFromStream();
        internal abstract void writeToStream(byte[] data, int count);
        internal abstract void flush();

        //Prepare the network stream to write a message to the control.
        //It gets a new TID number and writes the preamble
        internal UInt16 writePreamble(BinaryWriter w)
        {
            w.Write(major_version);
            w.Write(minor_version);
            UInt16 TID = this.TID;
            w.Write(TID);
            w.Write(telbezo_request);
            w.Write(spare);
            w.Write(count);
            w.Write(message_header);
            w.Write(mcount);
            return TID;
        }

        //Adds to the buffer the header and trailer for a message as described in the protocol specifications
        //At the end of this method, the packet buffer is ready to be sent as a message.
        internal void formMessage(BinaryWriter w)
        {
            // Byte offsets in the frame: 0 and 1 hold the version, 2-3 the TID, 4 the request
            // code, 5 spare, 6-7 the length, 8 the header byte, 9 the count byte, and the payload
            // starts at 10. The length field is patched here, after the payload is known.
            w.BaseStream.Position = 6;
            // The length is the stream length minus 6. That is every byte after the length field,
            // counting the checksum and trailer that are still to be added. For get1 the payload
            // is 3 bytes, so the stream is 13 long, length = 7, and the sent frame is 15 bytes.
            Int16 length = (Int16)(w.BaseStream.Length - 6);
            w.Write(length);
            // Skips the header byte at offset 8 so the count lands on offset 9.
            w.BaseStream.Position += 1;

            // fcount covers the payload plus the checksum and trailer. For get1 that is 7 - 2 = 5.
            byte fcount = (byte)(length - 2);
            w.Write(fcount);

            // Sums the length - 4 payload bytes starting at offset 10 (fcount - 2 while fcount fits
            // in its byte). This also leaves the stream at its end, so the checksum and trailer are
            // appended after the payload.
            int gcount = 0;
            for (int c = 0; c < length - 4; c++)
                gcount += w.BaseStream.ReadByte();
            // The checksum is the one's complement of the low byte of the payload sum. A sum of
            // 0x1234 gives ~0x34 = 0xCB.
            byte gchecksum = (byte)(~(gcount & 0xff));
            w.Write(gchecksum);

            w.Write(message_trailer);
        }

        //Check the preamble of the message received from the TELBEZO control
        internal BinaryReader checkReceivedHeader(byte[] data, UInt16 tid)
        {
            // A null reply counts as a read timeout.
            if (data == null)
                throw new DataError(DataError.NO_DATA_RECEIVED);

            MemoryStream ms = new MemoryStream(data);
            BinaryReader br = new BinaryReader(ms);

            try
            {
                if (br.ReadByte() != major_version)
                    throw new DataError(DataError.BAD_HEADER_RECEIVED);
                if (br.ReadByte() != minor_version)
                    throw new DataError(DataError.BAD_HEADER_RECEIVED);

                // A reply whose TID differs from the request's belongs to another exchange. The
                // pause lets stale datagrams arrive so the caller's flush can drain them.
                if (br.ReadUInt16() != tid)
                {
                    //BAD TID number.  We should be ignoring it, but it means that the data
                    //that is waiting to be read is not the one we are expected to read and shouldn't be read
                    //Adding this line seems to be safe, but has never been tested in the lab because
                    //a communication problem had never occured

                    Application.DoEvents();  Thread.Sleep(100);Application.DoEvents();
                    throw new DataError(DataError.BAD_HEADER_RECEIVED);
                }

                if (br.ReadByte() != telbezo_reply)
                    throw new DataError(DataError.BAD_HEADER_RECEIVED);

                if (br.ReadByte() != spare)
                    throw new DataError(DataError.BAD_HEADER_RECEIVED);

                // Skips the length field (offsets 6-7) and the header byte (offset 8). The
                // controller reports its faults in the byte at offset 9.
                br.ReadUInt16();

                br.ReadByte();
                int pack_header = br.ReadByte();

                //Packet has errors after first 2 bytes
                switch (pack_header)
                {
                    case 101:       //File Not Found
                        throw new DataError(DataError.FILE_NOT_FOUND);

                    case 102:        //Invalid Register
                        throw new DataError(DataError.INVALID_REG);

                    case 103:        //Invalid Type
                        throw new DataError(DataError.INVALID_DATA);
                }

                //Everything is OK.
                return br;
            }
            catch (IOException)
            {
                // A reply too short to hold the preamble ends up here.
                throw new DataError(DataError.BAD_HEADER_RECEIVED);
            }
        }

        #endregion
        #region Methods to get numeric data from the TELBEZO controller

        //Reads a register from the control
        public override object get1(object _reg)
        {
            try
            {
                UInt16 reg = _ConvertToRegisterNumber(_reg);

                // The register number is converted before the lock, so a bad argument never holds
                // the connection.
                lock (this)
                {
                    //writes the message to read a register
                    BinaryWriter bw = new BinaryWriter(new MemoryStream());
                    UInt16 TID = writePreamble(bw);
                    bw.Write(READ_NUMERIC_REGISTER_CODE);
                    bw.Write(reg);
                    formMessage(bw);

                    //Write buffer to network
                    writeToStream((bw.BaseStream as MemoryStream).GetBuffer(), (int)bw.BaseStream.Length);

                    //Read answer
                    byte[] data = readFromStream();
                    // A null read returns null instead of throwing.
                    if (data == null) return null;

                    //Check header of the received message
                    BinaryReader br = checkReceivedHeader(data, TID);

                    //Read the value to return.  Value is the only data in the received message if no error
                    UInt32 val = br.ReadUInt32();

                    return val;
                }
            }
            catch (IOException)
            {
                // Every failure drains pending datagrams, so a late reply is not taken as the
                // answer to the next request.
                flush();
                throw new DataError ();
            }
            catch (System.Net.Sockets.SocketException)
            {
                flush();
                throw new DataError ();
            }
            catch (InvalidOperationException)
            {
                flush();
                throw new DataError ();
            }
            catch (ArgumentNullException)
            {
                flush();
                throw new DataError();
            }
            catch (DataError de)
            {
                flush();
                // Controller faults are passed on unchanged after the drain.
                throw de;
            }
        }

        //Reads N registers from the control
        public override object[] getN(object[] _reg)
        {
            // Null input gives null and an empty list gives an empty result, with no traffic. A
            // single register uses the single-read message.
            if (_reg == null)
                return null;
            else if (_reg.Length == 0)
                return new object[0];
            else if (_reg.Length == 1)
                return new object[] { get1(_reg[0]) };

            try
            {
                lock (this)
                {
                    BinaryWriter bw = new BinaryWriter(new MemoryStream());
                    UInt16 TID = writePreamble(bw);
                    bw.Write(READN_NUMERIC_REGISTER_CODE);
                    // The register count goes out as one byte ahead of the register numbers.
                    bw.Write((byte)_reg.Length);
                    foreach (object reg in _reg)
                        bw.Write(_ConvertToRegisterNumber(reg));
                    formMessage(bw);

                    writeToStream((bw.BaseStream as MemoryStream).GetBuffer(), (int)bw.BaseStream.Length);
                    byte[] data = readFromStream();
                    if (data == null) return null;

                    BinaryReader br = checkReceivedHeader(data, TID);

                    // The reply repeats the count, then has one 32-bit value per register in
                    // request order.
                    br.ReadByte(); //number of values, not needed here because we already know it
                    object[] retvals = new object[_reg.Length];
                    for (int c = 0; c < _reg.Length; c++)
                        retvals[c] = br.ReadUInt32();

                    return retvals;
                }
            }
            catch (IOException) { flush(); throw new DataError (); }
            catch (System.Net.Sockets.SocketException) { flush(); throw new DataError(); }
            catch (InvalidOperationException) { flush(); throw new DataError (); }
            catch (ArgumentNullException) { flush(); throw new DataError(); }
            catch (DataError de) { flush(); throw de; }
        }

        //Reads a fixed number of registers.  If the list is smaller than the number of requested registers, the last register is returned multiple times.
        public override object[] getNX(int[] _reg, int size)
        {
            if (_reg == null)
                return null;
            else if (_reg.Length == 0)
                return new object[0];
            else if (_reg.Length == 1 && size <= 1)
                return new object[] { get1(_reg[0]) };

            try
            {
                lock (this)
                {
                    BinaryWriter bw = new BinaryWriter(new MemoryStream());
                    UInt16 TID = writePreamble(bw);
                    bw.Write(READN_NUMERIC_REGISTER_CODE);
                    // The request always states size as the count, even when fewer register
                    // numbers follow. The reply is read as exactly size values.
                    bw.Write((byte)size);

                    int count = 0;
                    foreach (object reg in _reg)
                    {
                        // Extra entries beyond size are not sent.
                        if (count == size) break;
                        bw.Write(_ConvertToRegisterNumber(reg));
                        count++;
                    }
                    formMessage(bw);

                    writeToStream((bw.BaseStream as MemoryStream).GetBuffer(), (int)bw.BaseStream.Length);
                    byte[] data = readFromStream();
                    if (data == null) return null;

                    BinaryReader br = checkReceivedHeader(data, TID);

                    br.ReadByte(); //number of values, not needed here because we already know it
                    object[] retvals = new object[size];
                    for (int c = 0; c < size; c++)
                        retvals[c] = br.ReadUInt32();

                    return retvals;
                }
            }
            catch (IOException) { flush(); throw new DataError (); }
            catch (System.Net.Sockets.SocketException) { flush(); throw new DataError(); }
            catch (InvalidOperationException) { flush(); throw new DataError (); }
            catch (ArgumentNullException) { flush(); throw new DataError(); }
            catch (DataError de) { flush(); throw de; }
        }

        //Write a value to a register.  
        public override void put1(object _reg, object _val)
        {
            try
            {
                UInt16 reg = _ConvertToRegisterNumber(_reg);
                // Both arguments are converted before the lock, so conversion errors never leave a
                // frame half built.
                Int32 val = _ConvertToValue(_val);

                lock (this)
                {
                    BinaryWriter bw = new BinaryWriter(new MemoryStream());
                    UInt16 TID = writePreamble(bw);

                    bw.Write(WRITE_NUMERIC_REGISTER_CODE);
                    bw.Write(reg);
                    bw.Write(val);
                    formMessage(bw);

                    writeToStream((bw.BaseStream as MemoryStream).GetBuffer(), (int)bw.BaseStream.Length);
                    byte[] data = readFromStream();
                    // A missing reply ends the write quietly. Only a received reply is checked for
                    // controller faults.
                    if (data == null) return;

                    //Check that the response was OK
                    checkReceivedHeader(data, TID);

                    return;
                }
            }
            catch (IOException) { flush(); throw new DataError (); }
            catch (System.Net.Sockets.SocketException) { flush(); throw new DataError(); }
            catch (InvalidOperationException) { flush(); throw new DataError (); }
            catch (ArgumentNullException) { flush(); throw new DataError(); }
            catch (DataError de) { flush(); throw de; }
        }

        #endregion
        #region Methods to read and write VARIANT arrays and structures

        //Reads the value from the VARIANT structure in the control
        //If successful, a data buffer is returned by the control with the data trasmitted in the VARIANT structure (see protocol specifications)

        private VARIANT_STORAGE readVariantStorage(BinaryReader br)
        {
            // The reply bytes are copied into unmanaged memory and marshalled into the struct. The
            // explicit (wire) layout of VARIANT_STORAGE defines which byte goes to which field.
            byte[] buff = br.ReadBytes(Marshal.SizeOf(typeof(VARIANT_STORAGE)));
            int size = Marshal.SizeOf(typeof(VARIANT_STORAGE));
            // A reply shorter than the struct leaves the remaining fields 0.
            Array.Resize(ref buff, size);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(buff, 0, ptr, buff.Length);
            VARIANT_STORAGE variant = (VARIANT_STORAGE)Marshal.PtrToStructure(ptr, typeof(VARIANT_STORAGE));
            Marshal.FreeHGlobal(ptr);
            return variant;
        }  //maintains a fixed size

        //Transmitts the VARIANT structure to the control.  
        //A data buffer is expected as a response from the control, but no data is trasmitted.
        private void writeVariantStorage(VARIANT_STORAGE v, BinaryWriter bw)
        {
            // Serializes the struct with its marshalled size, so the controller always gets the
            // same fixed number of bytes.
            byte[] buff = new byte[Marshal.SizeOf(typeof(VARIANT_STORAGE))];
            IntPtr buffer = Marshal.AllocHGlobal(buff.Length);
            Marshal.StructureToPtr(v, buffer, false);
            Marshal.Copy(buffer, buff, 0, buff.Length);
            Marshal.FreeHGlobal(buffer);
            bw.Write(buff);
        }

        //Transmitts the Variant Storage Header to the control.  
        //The VARIANT structure and a data buffer is expected as a response from the control
        private void writeVariantStorageHeader(VARIANT_STORAGE_HEADER v, BinaryWriter bw)
        {
            byte[] buff = new byte[Marshal.SizeOf(typeof(VARIANT_STORAGE_HEADER))];
            IntPtr buffer = Marshal.AllocHGlobal(buff.Length);
            Marshal.StructureToPtr(v, buffer, false);
            Marshal.Copy(buffer, buff, 0, buff.Length);
            Marshal.FreeHGlobal(buffer);
            bw.Write(buff);
        }


        //The same as readVariantStorage, but for blocks of information.
        //See the protocol specifications for more details on Blocks of information vs. single values (packages)
        private VARIANT_STORAGE_BLOCK readVariantStorageBlock(BinaryReader br)
        {
            // debugState and debugLength record how far the last block read got.
            debugState = 100;
            byte[] buff = br.ReadBytes(Marshal.SizeOf(typeof(VARIANT_STORAGE_BLOCK)));
            debugState = 101;
            int size = Marshal.SizeOf(typeof(VARIANT_STORAGE_BLOCK));
			debugLength = buff.Length;
            Array.Resize(ref buff, size);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            debugState = 102;
            Marshal.Copy(buff, 0, ptr, buff.Length);
            debugState = 103;
            VARIANT_STORAGE_BLOCK variant = (VARIANT_STORAGE_BLOCK)Marshal.PtrToStructure(ptr, typeof(VARIANT_STORAGE_BLOCK));
            debugState = 104;
            Marshal.FreeHGlobal(ptr);
            debugState = 105;
            return variant;
        }

        //The same as writeVariantStorage, but for blocks of information.
        //See the protocol specifications for more details on Blocks of information vs. single values (packages)
        private void writeVariantStorageBlock(VARIANT_STORAGE_BLOCK v, BinaryWriter bw)
        {
            byte[] buff = new byte[Marshal.SizeOf(typeof(VARIANT_STORAGE_BLOCK))];
            IntPtr buffer = Marshal.AllocHGlobal(buff.Length);
            Marshal.StructureToPtr(v, buffer, false);
            Marshal.Copy(buffer, buff, 0, buff.Length);
            Marshal.FreeHGlobal(buffer);
            bw.Write(buff);
        }


        //The same as writeVariantStorageHeader, but for blocks of information.
        //See the protocol specifications for more details on Blocks of information vs. single values (packages)
        private void writeVariantStorageBlockHeader(VARIANT_STORAGE_BLOCK_HEADER v, BinaryWriter bw)
        {
            byte[] buff = new byte[Marshal.SizeOf(typeof(VARIANT_STORAGE_BLOCK_HEADER))];
            IntPtr buffer = Marshal.AllocHGlobal(buff.Length);
            Marshal.StructureToPtr(v, buffer, false);
            Marshal.Copy(buffer, buff, 0, buff.Length);
            Marshal.FreeHGlobal(buffer);
            bw.Write(buff);
        }

        //Real code that reads one value from the TELBEZO controller.
        //This methods sends the minimal configuration specifications to the controller and expects a single value as a return.
        public override unsafe object get1v(int _reg, int type, int x, int y)
        {
			try
			{

				// The register is cast straight to 16 bits, without going through
				// _ConvertToRegisterNumber.
				UInt16 reg = (UInt16)_reg;

				lock (this)
				{
					BinaryWriter bw = new BinaryWriter(new MemoryStream());
					UInt16 TID = writePreamble(bw);

					VARIANT_STORAGE_HEADER v = new VARIANT_STORAGE_HEADER();
					v.type = type;
					// These requests always ask for precision 6 with no task or flags.
					v.precision = 6;
					v.flags = 0;
					v.cmd = 0;
					v.taskhandle = 0;
					v.slength = 0;
					// x goes to row and y to col, each truncated to 16 bits.
					v.row = (short)x;
					v.col = (short)y;

					bw.Write(MSG_GET_VREGISTER);
					bw.Write(reg);
					writeVariantStorageHeader(v, bw);
					formMessage(bw);

					byte[] buffer = (bw.BaseStream as MemoryStream).GetBuffer();
					long length = (bw.BaseStream as MemoryStream).Length;
					writeToStream(buffer, (int)length);

					byte[] data = readFromStream();
					if (data == null) return null;

					BinaryReader br = checkReceivedHeader(data, TID);

					// Skips a 16-bit field that comes before the VARIANT_STORAGE in the reply.
					br.ReadInt16();

					VARIANT_STORAGE variant = readVariantStorage(br);

					// A type of -1 asks the controller which type to use, and decoding then
					// follows the type it returns.
					switch (type == VARIANT_ANY ? variant.type : type)
					{
						case VARIANT_DOUBLE: return variant.dValue;
						case VARIANT_FLOAT: return variant.fValue;
						case VARIANT_STRING:
							// Forces a terminator in the last cell, so the scan below stops within
							// the 224-byte buffer even when the controller filled it completely.
							variant.sValue[VARIANT_MAX_STRING] = 0;

							int index = 0;
							while (variant.sValue[index] != 0)
								index++;

							byte[] conv = new byte[index];
							for (int i = 0; i < index; i++)
								conv[i] = (byte)variant.sValue[i];

							return new ASCIIEncoding().GetString(conv);

						case VARIANT_UINTEGER: return variant.uiValue;

						// Any other type is read as the signed integer field.
						default: return variant.iValue;
					}
				}
			}
			catch (IOException) { flush(); throw new DataError (); }
            catch (System.Net.Sockets.SocketException e)
            {
                flush();
                // A receive timeout is reported as its own error so callers can tell it apart from
                // other socket faults.
                if (e.SocketErrorCode.Equals(System.Net.Sockets.SocketError.TimedOut))
                {
                    throw new DataError (DataError.SOCKET_RX_TIMEOUT);
                }
                throw new DataError();
 
            }
            catch (InvalidOperationException) { flush(); throw new DataError (); }
            catch (ArgumentNullException) { flush(); throw new DataError(); }
            catch (DataError de) { flush(); throw de; }
        }

        /// <summary>
        /// Asks for the dimensions of an array register.
        /// </summary>
        public override void getvprops(int  _reg, out int xdim, out int ydim)
        {
			try
			{

				UInt16 reg = (UInt16)_reg;

				lock (this)
				{
					BinaryWriter bw = new BinaryWriter(new MemoryStream());
					UInt16 TID = writePreamble(bw);

					bw.Write(MSG_GET_VPROPERTIES);
					bw.Write(reg);
					formMessage(bw);

					byte[] buffer = (bw.BaseStream as MemoryStream).GetBuffer();
					long length = (bw.BaseStream as MemoryStream).Length;

					writeToStream(buffer, (int)length);
					byte[] data = readFromStream();

					if (data == null)
						throw new DataError();

					BinaryReader br = checkReceivedHeader(data, TID);
					// After a 16-bit field that is skipped, the reply carries ydim and then xdim.
					br.ReadInt16();
					ydim = br.ReadInt16();
					xdim = br.ReadInt16();
				}
			}
			catch (IOException) { flush(); throw new DataError (); }
            catch (System.Net.Sockets.SocketException) { flush(); throw new DataError(); }
            catch (InvalidOperationException) { flush(); throw new DataError (); }
            catch (ArgumentNullException) { flush(); throw new DataError(); }
            catch (DataError de) { flush(); throw de; }
        }

        public override object[,] getvarray(int _reg, int type)
        {
            return getvarray(_reg, type, null);
        }

        /// <summary>
        /// Reads a whole xdim by ydim array. Numeric types are fetched in blocks, and all other
        /// types one cell per request. The progress bar is updated through Invoke because this may
        /// run off the UI thread.
        /// </summary>
        public override object [,] getvarray(int _reg, int type, ProgressBar pbar)
        {
            int xdim, ydim;
            getvprops(_reg, out xdim, out ydim);

            if (pbar != null) pbar.Invoke(new MethodInvoker(delegate { pbar.Minimum = 0; pbar.Maximum = xdim * ydim; pbar.Value = 0; }));

            object[,] retval = new object[xdim, ydim];

            // Only these four types are read in blocks. Strings and other types fall back to
            // single-cell reads.
            if (
				(type == VARIANT_DOUBLE) ||
				(type == VARIANT_FLOAT) ||
				(type == VARIANT_INTEGER) || 
				(type == VARIANT_UINTEGER))
            {
                object[] info = new object[0];
                int total = xdim * ydim;
                int index = 0;
                for (int row = 0; row < xdim; row++)
                {
                    for (int col = 0; col < ydim; col++)
                    {
                        // When the current block runs out, another block is requested starting at
                        // the current cell. Each block holds at most maxlimitfortype(type) cells.
                        // With 500 cells and a limit of 173, the three requests fetch 173, 173 and
                        // 154 cells.
                        if (index >= info.Length)
                        {
                            index = 0;
                            int cells = total > maxlimitfortype(type) ? maxlimitfortype(type) : total;
                            total -= cells;
                            // The step of 1,1 asks the controller to walk the cells in the same
                            // row-major order as these loops.
                            info = getvector(_reg, type, row, col, 1, 1, cells);
                        }
                        retval[row,col]=info[index++];
                        if (pbar != null) pbar.Invoke(new MethodInvoker(delegate {pbar.Value++;}));
                    }
                }
                return retval;
            }
            else
            {
                for (int row = 0; row < xdim; row++)
                {
                    for (int col = 0; col < ydim; col++)
                    {
                        retval[row, col] = get1v(_reg, type, row, col);
                        if (pbar != null) pbar.Invoke(new MethodInvoker(delegate { pbar.Value++; }));
                    }
                }
                return retval;
            }
        }

        /// <summary>
        /// Reads n cells starting at (x, y), moving by xinc and yinc. Any failure drains the socket
        /// and throws a DataError: the controller's own fault, or an unknown error.
        /// </summary>
        public override unsafe object[] getvector(int _reg, int type, int x, int y, int xinc, int yinc, int n)
        {
            try
            {
			
				UInt16 reg = (UInt16)_reg;
				debugState = 20;

				lock (this)
				{
					BinaryWriter bw = new BinaryWriter(new MemoryStream());
					UInt16 TID = writePreamble(bw);

					debugState = 21;
					VARIANT_STORAGE_BLOCK_HEADER v = new VARIANT_STORAGE_BLOCK_HEADER();
					v.type = type;
					v.precision = 6;
					v.flags = 0;
					v.cmd = 0;
					v.taskhandle = 0;
					v.slength = 0;
					v.row = (short)x;
					v.col = (short)y;
					v.rowInc = xinc;
					v.colInc = yinc;
					v.numAccess = n;
					// -1 leaves the column size to the controller.
					v.arraysizeCols = -1;

					debugState = 22;
					bw.Write(MSG_GET_VREGISTER_BLOCK);
					bw.Write(reg);
					writeVariantStorageBlockHeader(v, bw);
					formMessage(bw);

					debugState = 23;
					byte[] buffer = (bw.BaseStream as MemoryStream).GetBuffer();
					debugState = 24;
					long length = (bw.BaseStream as MemoryStream).Length;
					debugState = 25;
					this.writeToStream(buffer, (int)length);

					debugState = 26;
					byte[] data = this.readFromStream();
					debugState = 27;
					if (data == null)
						throw new DataError();
					BinaryReader br = this.checkReceivedHeader(data, TID);
					debugState = 28;
					// checkReceivedHeader returns a reader or throws, so br is never null here.
					if (br == null)
					{
						debugState = 29;
						this.flush();
						debugState = 30;
						return null;
					}
					debugState = 31;
					br.ReadInt16();

					debugState = 32;
					VARIANT_STORAGE_BLOCK variant = this.readVariantStorageBlock(br);
					debugState = 33;
					// slength from the reply gives the number of cells returned. It is clamped to
					// n so retval is never overrun, and to the block capacity so the fixed buffers
					// are never read past their end.
					if (n < variant.slength)
						variant.slength = (short)n;
					int capacity = blockCapacity(type == VARIANT_ANY ? variant.type : type);
					if (capacity < variant.slength)
						variant.slength = (short)capacity;
					debugState = variant.slength;
					// Cells the controller did not return, and cells of a type not listed below,
					// stay null.
					object[] retval = new object[n];
					for (int i = 0; i < variant.slength; i++)
						switch (type == VARIANT_ANY ? variant.type : type)
						{
							case VARIANT_FLOAT: retval[i] = variant.fbValue[i]; continue;
							case VARIANT_INTEGER: retval[i] = variant.ibValue[i]; continue;
							case VARIANT_UINTEGER: retval[i] = variant.uibValue[i]; continue;
							case VARIANT_DOUBLE: retval[i] = variant.dbValue[i]; continue;
							case VARIANT_BYTE: retval[i] = variant.ucbValue[i]; continue;
						}
					debugState = 35;
					return retval;
				}
			}
			catch (DataError de) { flush(); throw de; }
			catch (Exception)
			{
				flush();
				throw new DataError();
			}
        }
        //Number of cells of the given type that fit in a VARIANT_STORAGE_BLOCK
        private static int blockCapacity(int type)
        {
            switch (type)
            {
                case VARIANT_DOUBLE: return MAX_VARIANT_BLOCK_64BITS;
                case VARIANT_BYTE: return MAX_VARIANT_BLOCK_8BITS;
                default: return MAX_VARIANT_BLOCK_32BITS;
            }
        }

        public override unsafe void put1v(int _reg, int type, int x, int y, object _val)
        {
			try
			{
				UInt16 reg = (UInt16)_reg;
				lock (this)
				{
					BinaryWriter bw = new BinaryWriter(new MemoryStream());
					UInt16 TID = writePreamble(bw);

					VARIANT_STORAGE v = new VARIANT_STORAGE();
					switch (type)
					{
						case VARIANT_INTEGER:
							v.iValue = Convert.ToInt32(_val);
							break;

						case VARIANT_UINTEGER:
							v.uiValue = Convert.ToUInt32(_val);
							break;

						case VARIANT_DOUBLE:
							v.dValue = Convert.ToDouble(_val);
							break;

						case VARIANT_FLOAT:
							v.fValue = Convert.ToSingle(_val);
							break;

						case VARIANT_STRING:
							// The string may have at most 223 characters. ASCII gives one byte per
							// character, so the terminator at index 223 or lower stays inside the
							// 224-byte buffer.
							if ((_val is string) && ((_val as string).Length <= VARIANT_MAX_STRING))
							{
								byte[] conv = new ASCIIEncoding().GetBytes((_val as string));
								int index = 0;
								foreach (byte b in conv)
									v.sValue[index++] = b;
								v.sValue[index] = 0;
							}
							else
								throw new DataError(DataError.INVALID_DATA);
							break;

						// Types not listed cannot be written and fail before anything is sent.
						default:
							throw new DataError (DataError.INVALID_DATA);
					}

					v.type = type;
					v.precision = 6;
					v.flags = 0;
					v.cmd = 0;
					v.row = (short)x;
					v.col = (short)y;

					bw.Write(MSG_SET_VREGISTER);
					bw.Write(reg);
					this.writeVariantStorage(v, bw);
					formMessage(bw);

					byte[] buffer = (bw.BaseStream as MemoryStream).GetBuffer();
					long length = (bw.BaseStream as MemoryStream).Length;
					writeToStream(buffer, (int)length);

					byte[] data = readFromStream();
					// Unlike put1, a missing reply throws here.
					if (data == null) throw new DataError();

					checkReceivedHeader(data, TID);
					return;
				}
			}
			catch (IOException) { flush(); throw new DataError (); }
            catch (System.Net.Sockets.SocketException) { flush(); throw new DataError(); }
            catch (InvalidOperationException) { flush(); throw new DataError (); }
            catch (ArgumentNullException) { flush(); throw new DataError(); }
            catch (DataError de) { flush(); throw de; }
        }

        /// <summary>
        /// Writes the given values as one block starting at (x, y). rowInc and colInc are 0.
        /// </summary>
        public override unsafe void putvector(int _reg, int type, int x, int y, object [] data)
        {
            try
            {
             
				UInt16 reg = (UInt16)_reg;

				lock (this)
				{
					BinaryWriter bw = new BinaryWriter(new MemoryStream());
					UInt16 TID = writePreamble(bw);

					VARIANT_STORAGE_BLOCK v = new VARIANT_STORAGE_BLOCK();
					v.type = type;
					v.precision = 6;
					v.flags = 0;
					v.cmd = 0;
					v.taskhandle = 0;
					v.slength = 0;
					v.row = (short)x;
					v.col = (short)y;
					v.rowInc = 0;
					v.colInc = 0;
					v.numAccess = data.Length;
					v.arraysizeCols = -1;

					// Fixed buffers have no bounds check, so the count is tested against the
					// type's capacity before any cell is filled.
					if (data.Length > blockCapacity(type))
						throw new DataError();
				
					for (int i = 0; i < data.Length; i++)
						switch (type)
						{
							// Values whose type is not listed here are left as zeros in the block.
							case VARIANT_DOUBLE: v.dbValue[i] = Convert.ToDouble(data[i]); break;
							case VARIANT_FLOAT: v.fbValue[i] = Convert.ToSingle(data[i]); break;
							case VARIANT_INTEGER: v.ibValue[i] = Convert.ToInt32(data[i]); break;
							case VARIANT_UINTEGER: v.uibValue[i] = Convert.ToUInt32(data[i]); break;
						}

					bw.Write(MSG_PUT_VREGISTER_BLOCK);
					bw.Write(reg);
					this.writeVariantStorageBlock(v, bw);
					formMessage(bw);

					byte[] buffer = (bw.BaseStream as MemoryStream).GetBuffer();
					long length = (bw.BaseStream as MemoryStream).Length;
					this.writeToStream(buffer, (int)length);

					byte[] response = this.readFromStream();
					if (response == null) throw new DataError();

					this.checkReceivedHeader(response, TID);
				}
			}
			catch (IOException) { flush(); throw new DataError (); }
            catch (System.Net.Sockets.SocketException) { flush(); throw new DataError(); }
            catch (InvalidOperationException) { flush(); throw new DataError (); }
            catch (ArgumentNullException) { flush(); throw new DataError(); }
            catch (DataError de) { flush(); throw de; }
        }

        #endregion
	}
}

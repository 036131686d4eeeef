using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;		// For ASCIIEncoding()

namespace LorriRio
{	
	class BinaryDLL : BinaryConnection, IDisposable
	{

		#region references.  The section between the #region and the #endregion symbols can be expanded or contracted by clicking on the [+] or [-] symbols to the left.
		// References into foreign DLL's
		// These variables are used for the VARIANT structure


		public const int VARIANT_MAX_STRING = 223;
		private const int ERROR_CT_RANGE = 216;			// IndexRow or IndexCol is out of range.

		public int IntegerIntVar;
		private float FloatVar;
		private double DoubleVar;

		// CtSetAdapter
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtSetAdapter")]
			public static extern uint CtSetAdapter(uint AdapterNumber);
		// CtOpenConnection
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtOpenConnection")]
			public static extern uint CtOpenConnection(uint ConnectionType, uint LocalAddress, uint RemoteAddress); 
		// CtInitConnection
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtInitConnection")]
			public static extern uint CtInitConnection(uint ConnectionID, uint baud, byte parity, byte bits, byte stop); 
		// CtCloseConnection
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtCloseConnection")]
			public static extern uint CtCloseConnection(uint ConnectionType); 
		// CtGetRegister
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtGetRegister")]
			public static extern uint CtGetRegister(uint ConnectionID, uint Register, out uint Value); 
		// CtGetVRegister
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtGetVRegister")]
			public static extern uint CtGetVRegister(uint ConnectionID, IntPtr VStorage);
		// CtSetVRegister
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtSetVRegister")]
			public static extern uint CtSetVRegister(uint ConnectionID, IntPtr VStorage);
		// CtGetNRegisters
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtGetNRegisters")]
			public static extern uint CtGetNRegisters(uint ConnectionID, uint RegisterCount, [In] uint[] Register, IntPtr Values); 
		// CtPutRegister
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtPutRegister")]
			public static extern uint CtPutRegister(uint ConnectionID, uint Register, int Value);
		// CtGetConnectionInfo
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtGetConnectionInfo")]
			public static extern uint CtGetConnectionInfo(uint ConnectionID, IntPtr cinfo);
		// CtSetConnectionTimeout
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtSetConnectionTimeout")]
			public static extern uint CtSetConnectionTimeout(uint ConnectionID, uint timeout);
		// CtGetErrorInfo
		[DllImport("CTCCOM32V2.DLL", EntryPoint="CtGetErrorInfo")]
			public static extern uint CtGetErrorInfo(uint ConnectionID, IntPtr errinfo);

		// End of DLL references
		
		// per the marshal docs.
		[StructLayout(LayoutKind.Explicit, Pack=1)]  
		public unsafe struct CT_VARIANT
		{
			/// <summary>
			/// The offsets must match the library's layout byte for byte. The value fields sit side
			/// by side rather than overlapping, and the 8-byte DoubleVar at 44 ends at 52, where
			/// the string starts.
			/// </summary>
			[FieldOffset(0)]		// Offset for 4-byte integers, bools, floats and doubles.
			public int vRegister;
			
            [FieldOffset(4)]
			public int type;
			
            [FieldOffset(8)]
			public int precision;
			
            [FieldOffset(12)]
			public int flags;
			
            [FieldOffset(16)]
			public int cmds;
			
            [FieldOffset(20)]
			public int taskHandle;
			
            [FieldOffset(24)]
			public int slength;
			
            [FieldOffset(28)]
			public int indexCol;
			
            [FieldOffset(32)]
			public int indexRow;

			// Be sure to make these variables the same number of bytes
			[FieldOffset(36)]
			public int IntegerIntVar;
			
            [FieldOffset(40)]
			public float FloatVar;
			
            [FieldOffset(44)]
			public double DoubleVar;

			/// <summary>
			/// 224 bytes: up to VARIANT_MAX_STRING characters plus a terminating zero.
			/// </summary>
			[FieldOffset(52)]		// Offset for strings.
			public fixed byte stringVar[VARIANT_MAX_STRING + 1];
            
		}

		[StructLayout(LayoutKind.Sequential, Pack=2)]
		private struct ERRINFO
		{
			[MarshalAs(UnmanagedType.U4)]
			public uint lErrCode;
			[MarshalAs(UnmanagedType.ByValArray , SizeConst = 256)]
			public byte[] sErrBuf;
		};
		// CINFO style.
		struct CINFO
		{
			[MarshalAs(UnmanagedType.U4)]	public uint connectionType;
			[MarshalAs(UnmanagedType.U4)]	public uint srcAddress;
			[MarshalAs(UnmanagedType.U4)]	public uint dstAddress;
			[MarshalAs(UnmanagedType.U4)]	public uint timeout;
			[MarshalAs(UnmanagedType.U1)]	public byte connected;
			[MarshalAs(UnmanagedType.ByValArray , SizeConst = 6, ArraySubType = UnmanagedType.U1)]	public byte[] srcEAddress;
			[MarshalAs(UnmanagedType.ByValArray , SizeConst = 6, ArraySubType = UnmanagedType.U1)]	public byte[] dstEAddress;
		};

		/// <summary>
		/// 0 means no open connection. Every open, close and access checks or resets it.
		/// </summary>
		uint connectionID = 0;


		bool disposed = false;

		#endregion

		// Used only to ensure the single threaded IPC to the DLL, since the DLL is not threadsafe.
		private static object libSync = new object();

		// To load the DLL dynamically at the time it's needed.
		private static CTLibHandle libRef = new CTLibHandle();

		uint ourconnType = 0;	// Connection type for this particular object.

		#region constructor
		// =================================
		// * constructor.  Copies the Host IP address, makes sure it isn't blank, then tries to connect.
		//===================================
		/// <summary>
		/// Constructor for a DLL connection.  string in the format "S1,9600" or "S1" or "N5555" or "U203.0.113.5" or "T203.0.113.5"
		/// </summary>
		public BinaryDLL(string host)
		{
			// The library is loaded once per process and shared by all instances. The check
			// happens under the lock so two constructors can't both load it.
			lock (libSync)
			{
				if (libRef.IsInvalid)
				{
					libRef.LoadFromLibrary();
					if (libRef.IsInvalid)
						throw new DataError(DataError.DLL_MISSING);
				}
			}

			if (host == null)
				throw new DataError(DataError.DLL_BAD_HOST_STRING);		// null host string

			// The host is trimmed first so surrounding spaces don't hide the link-type letter.
			_host = host.Trim();
			reconnect();	// throws
		}

		//
		// To make people good about closing Hosts
		//
		~BinaryDLL()
		{
			// The library handle is unmanaged, so the connection is closed on the finalizer path
			// as well.
			Dispose(false);
		}


	#endregion
		private string _host = "";

		#region UDP connection functions

		/* =======================================
		 * * function: reconnect()
		 * purpose: try to open a connection to a CT controller on the TcpHost.
		 * =======================================
		*/
		internal void reconnect()
		{
			if (_host.Length == 0)
				throw new DataError(DataError.DLL_BAD_HOST_STRING);

			bool fInit = false;
			UInt32 baud = 9600;
			uint connType = 0;			// Link type
			uint addr = 0;				// Remote address (pipe port or IP address)
			uint serno = 0;				// Serial comm link serno, local address
			IPAddress ipa;

			if (_host.Substring(0, 1).ToLower() == "s")	// serial
			{	// Assume 9600.
				connType = 1;	// serial link
				// "S1,9600" gives serial number 1 at 9600 baud; "S1" keeps the default of 9600.
				int comma = _host.IndexOf(',');
				if (comma >= 0)		// It has a baudrate
				{
					string s1 = _host.Substring(1, comma - 1);
					string s2 = _host.Substring(comma + 1);
					int sn;
					if (!int.TryParse(s1, out sn))
						throw new DataError(DataError.DLL_BAD_HOST_STRING);
					if (!UInt32.TryParse(s2, out baud))
						throw new DataError(DataError.DLL_BAD_HOST_STRING);
					serno = (uint)sn;
				}
				else
				{	// Just a serial comm link serial number
					int sn;
					if (!int.TryParse(_host.Substring(1), out sn))
						throw new DataError(DataError.DLL_BAD_HOST_STRING);
					serno = (uint)sn;
				}
				fInit = true;	// have to init this connection.
			}
			else if (_host.Substring(0, 1).ToLower() == "n")	// named pipe
			{
				connType = 2;		// named pipe
				// For a named pipe the local address is always 32555 and the number after "N"
				// becomes the remote address.
				serno = 32555;
				int port;
				if (int.TryParse(_host.Substring(1), out port))
				{
					addr = (uint)port;
				}
				else
					throw new DataError(DataError.DLL_BAD_HOST_STRING);
			}
			else if (_host.Substring(0, 1).ToLower() == "u")	// UDP
			{
				if (!IPAddress.TryParse(_host.Substring(1), out ipa))
					throw new DataError(DataError.DLL_BAD_HOST_STRING);
				connType = 3;		// UDP
				addr = convertIPAddr(ipa);
			}
			else if (_host.Substring(0, 1).ToLower() == "t")	// TCP
			{
				if (!IPAddress.TryParse(_host.Substring(1), out ipa))
					throw new DataError(DataError.DLL_BAD_HOST_STRING);
				connType = 4;		// TCP
				addr = convertIPAddr(ipa);
			}
			else
				throw new DataError(DataError.DLL_BAD_HOST_STRING);

			// Recorded before opening, so get1() and put1() can tell a named-pipe link (type 2)
			// apart even if the open then fails.
			ourconnType = connType;

			lock (libSync)
			{
				// Any previous handle is closed first, so reconnecting an object never leaves two
				// connections open in the library.
				if (connectionID != 0)
				{
					CtCloseConnection(connectionID);
					connectionID = 0;
				}

				connectionID = CtOpenConnection(connType, serno, addr);

				if (connectionID == 0)
					throw new DataError(DataError.DLL_CONNECTION_ERROR);

				// Only serial links get CtInitConnection, always with parity 0, 8 data bits and
				// stop 0 at the parsed baud rate.
				if (fInit)
				{
					CtInitConnection(connectionID, baud, 0, 8, 0);
				}

				CtSetConnectionTimeout(connectionID, 250);
			}
		}


		/*
		 *	function: convertIPAddr()
		 *	purpose: converts an IP address class object into a usable
		 *	IP	address structure for CT.
		 */
		internal uint convertIPAddr(IPAddress addr)
		{
			byte[] buf = addr.GetAddressBytes();
			// Tiny endian...
			return ((UInt32)buf[3] << 24) | ((UInt32)buf[2] << 16) | 
				((UInt32)buf[1] << 8) | (UInt32)buf[0];
		}

		/*
		 *	function: errorCode()
		 *	purpose: returns the LastErrorCode value from CT.
		 */
		internal uint errorCode()
		{
			ERRINFO err = new ERRINFO();
			IntPtr t = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(ERRINFO)));
	
			// Returns 0 when the error info itself can't be read. Callers only compare the result
			// with ERROR_CT_RANGE, so 0 just means "not a range error".
			bool success=(CtGetErrorInfo(connectionID, t)!=0);

			if (!success)
			{
				Marshal.FreeCoTaskMem(t);
				return 0;
			}

			// Only lErrCode at offset 0 is read; the text buffer is ignored.
			err.lErrCode = (UInt32)Marshal.ReadInt32(t, 0);
			Marshal.FreeCoTaskMem(t);
			return err.lErrCode;
		}


		/*
		 *	function: isbad()
		 *	purpose: checks Connection socket info; returns TRUE if there is no
		 *	connection, the info can't be read, or the connected flag is clear.
		 */
		internal bool isbad()
		{
			CINFO info = new CINFO();

			if (connectionID == 0)
				return true;

			IntPtr p = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(CINFO)));

			bool success=(CtGetConnectionInfo(connectionID, p)!=0);

			if (!success)
			{
				Marshal.FreeCoTaskMem(p);
				return true;
			}

			// The offsets follow CINFO: four 4-byte fields and then the connected byte at 16.
			info.connectionType = (UInt32)Marshal.ReadInt32(p, 0);
			info.srcAddress = (UInt32)Marshal.ReadInt32(p, 4);
			info.dstAddress = (UInt32)Marshal.ReadInt32(p, 8);
			info.timeout = (UInt32)Marshal.ReadInt32(p, 12);
			info.connected = Marshal.ReadByte(p, 16);
			Marshal.FreeCoTaskMem(p);

			// Returns true when there is no connection, when the info can't be read, or when the
			// byte at offset 16 is zero.
			return info.connected==0;
		}
		#endregion

		#region Accessor Method - get1()
		/* =================================================================
		 *	function: get1()
		 *	purpose: gets the value of the integer STU register.
		 *	===================================================================
		*/
		public override object get1(object _reg)
		{
			UInt16 _reg2 = _ConvertToRegisterNumber(_reg);
			uint Value;

			lock (libSync)
			{
				uint retval = CtGetRegister(connectionID, _reg2, out Value);
				if (retval == 0)
				{
					uint err=errorCode();
					// An out-of-range index is a caller error, so it is reported without trying to
					// reconnect.
					if (err==ERROR_CT_RANGE)
					{
						throw new DataError(DataError.INVALID_DATA_RANGE);
					}
					if (ourconnType!=2)		// Named pipe link does not retry/reconnect at this stage.
					{
						if (isbad())		// May need to reconnect...
							reconnect();	// Will throw on failure...
					}
					throw new DataError(DataError.NO_DATA_RECEIVED);
				}
				return Value;		// Automatically converted to Object
			}
		}

		/* =================================================================
		 *	function: getN()
		 *	purpose: gets the value of multiple integer STU registers.
		 *	===================================================================
		*/
		public override object[] getN(object[] _reg)
		{
			if(_reg==null)
				return null;
			if (_reg.Length == 0)
				return new object[0] { };
			// One register goes through get1(), so it gets that method's range check and its
			// named-pipe rule.
			if (_reg.Length == 1)
				return new object[1] { get1(_reg[0]) };

			lock (libSync)
			{
				uint[] Registers = new uint[_reg.Length];
				for (int i = 0; i < _reg.Length; i++)
					Registers[i] = _ConvertToRegisterNumber(_reg[i]);

				IntPtr p = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)) * _reg.Length);

				bool success= (CtGetNRegisters(connectionID, (uint)_reg.Length, Registers, p)!=0);
			
				if (!success)
				{
					Marshal.FreeCoTaskMem(p);
					if (isbad())		// May need to reconnect...
						reconnect();	// Will throw on failure...
					throw new DataError(DataError.NO_DATA_RECEIVED);
				}

				// Interpret the results as uint
				int[] Ints = new int[_reg.Length];
				Marshal.Copy(p, Ints, 0, _reg.Length);
				Marshal.FreeCoTaskMem(p);

				// Convert them to object...
				object[] Values = new object[_reg.Length];
				for (int i = 0; i < Values.Length; i++)
					Values[i] = (uint)Ints[i];

				return Values;		// Automatically converted to Object[];
			}
		}

		public override object[] getNX(int[] _reg, int size)
		{
			if(_reg==null)
				return null;
			if (_reg.Length == 0)
				return new object[0] { };
			// A single register goes through get1(), which ignores size.
			if (_reg.Length == 1)
				return new object[1] { get1(_reg[0]) };

			lock (libSync)
			{
				// Only the first size entries of _reg are sent, so size must not exceed
				// _reg.Length or the loop throws.
				uint[] Registers = new uint[size];	// 2006/06/15
				for (int i = 0; i < size; i++)	// 2006/06/15
					Registers[i] = _ConvertToRegisterNumber(_reg[i]);

				IntPtr p = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)) * size);

				bool success= (CtGetNRegisters(connectionID, (uint)size, Registers, p)!=0);
			
				if (!success)
				{
					Marshal.FreeCoTaskMem(p);
					if (isbad())		// May need to reconnect...
						reconnect();	// Will throw on failure...
					throw new DataError(DataError.NO_DATA_RECEIVED);
				}

				// Interpret the results as uint
				int[] Ints = new int[size];
				Marshal.Copy(p, Ints, 0, size);
				Marshal.FreeCoTaskMem(p);

				// Convert them to object...
				object[] Values = new object[size];
				for (int i = 0; i < Values.Length; i++)
					Values[i] = (uint)Ints[i];

				return Values;		// Automatically converted to Object[];
			}
		}
	#endregion

		#region Setting Methods put1(), 
		// =================================================================
		//	function: put1()
		//	purpose: sets the value of an integer STU register.
		//	===================================================================
		//
		public override void put1(object _reg, object _val)
		{
			// Convert _reg and _val to proper types.
			UInt16 _reg2 = _ConvertToRegisterNumber(_reg);
			int _val2 = _ConvertToValue(_val);

			lock (libSync)
			{
				if (CtPutRegister(connectionID, _reg2, _val2) == 0)
				{
					if (ourconnType != 2)		// Named pipe link does not retry/reconnect at this stage.
					{
						if (isbad())		// May need to reconnect...
							reconnect();	// Will throw on failure...
					}
					throw new DataError(DataError.NO_DATA_RECEIVED);
				}
			}
		}

		public override unsafe Object get1v(int _reg, int type, int x, int y)
		{
			if (connectionID == 0)
				throw new DataError(DataError.DLL_CONNECTION_ERROR);

			CT_VARIANT v = new CT_VARIANT();
			IntPtr p = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(CT_VARIANT)));

			v.vRegister = _reg;
			v.type = type;
			v.precision = 6;
			// x is the row and y the column.
			v.indexCol = y;
			v.indexRow = x;
			v.cmds = 0;
			v.flags = 0;
			v.slength = 0;

			Marshal.StructureToPtr(v, p, false);	// brutal copy

			lock (libSync)
			{
				bool success=(CtGetVRegister(connectionID, p)!=0);

				if (!success)	// TTFN
				{
					Marshal.FreeCoTaskMem(p);

					uint err=errorCode();
					if (err==ERROR_CT_RANGE)
					{
						throw new DataError(DataError.INVALID_DATA_RANGE);
					}

					return null;
				}
			}
			
			// Ruffle out the items and produce a return value.
			v = (CT_VARIANT)Marshal.PtrToStructure(p, typeof(CT_VARIANT));
			object o=null;
			try
			{
				switch(type) 
				{
					case VARIANT_DOUBLE:
						o = v.DoubleVar;
						break;
					case VARIANT_FLOAT: 
						o = v.FloatVar;
						break;
					case VARIANT_STRING:
					{
						if (v.slength == 0)
						{
							o = "";
						}
						else
						{
							// The last byte is forced to zero so the scan below stops inside the
							// 224-byte buffer even if the library filled all of it.
							v.stringVar[VARIANT_MAX_STRING] = 0;
							int length = 0;
							while (v.stringVar[length] != 0)
								length++;

							byte[] tempStringVar = new byte[length];
							for (int i = 0; i < length; i++)
								tempStringVar[i] = v.stringVar[i];

							o = new ASCIIEncoding().GetString(tempStringVar);
						}
						break;
					}
					case VARIANT_INTEGER:	
						o = v.IntegerIntVar; 
						break;
					// The library keeps an unsigned value in the same 4-byte integer field.
					case VARIANT_UINTEGER:
						o = (uint)v.IntegerIntVar;
						break;
					// Any type other than the five handled above yields a boxed int 0.
					default:				
						o = 0;
						break;
				}
			}
			catch (Exception)
			{
				throw new DataError(DataError.BAD_DATA_RECEIVED);
			}

			Marshal.FreeCoTaskMem(p);

			return o;
		}

		/// <summary>
		/// Set the value of a vector element...
		/// </summary>
		public override unsafe void put1v(int _reg, int type, int x, int y, Object _val)
		{
			if (connectionID == 0)
				throw new DataError(DataError.DLL_CONNECTION_ERROR);

			CT_VARIANT v = new CT_VARIANT();
			IntPtr p = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(CT_VARIANT)));

			v.vRegister = _reg;
			v.type = type;
			v.precision = 6;
			v.indexCol = y;
			v.indexRow = x;
			v.cmds = 0;
			v.flags = 0;
			v.slength = 0;

			switch(type) 
			{
				// A write needs one concrete type, so VARIANT_ANY is refused.
				case VARIANT_ANY     : throw new DataError(DataError.BAD_DATA_RECEIVED);
				case VARIANT_INTEGER :
				case VARIANT_UINTEGER: v.IntegerIntVar = Convert.ToInt32(_val); break;
				case VARIANT_DOUBLE  : v.DoubleVar  = Convert.ToDouble(_val);   break;
				case VARIANT_FLOAT   : v.FloatVar   = Convert.ToSingle(_val);   break;
				case VARIANT_STRING  :
				{
					// ASCIIEncoding yields one byte per character, so at most 223 bytes are copied
					// and the terminator at index i always fits.
					if (_val is string && ((_val as string).Length <= VARIANT_MAX_STRING))
					{
						byte[] b = new ASCIIEncoding().GetBytes((_val as string));

						// Copy until null...
						int i = 0;
						foreach (byte b2 in b)
							v.stringVar[i++] = b2;

						// Terminating NULL
						v.stringVar[i] = 0;
						// get1v() returns "" when slength is 0, so the length has to be set here.
						v.slength = i;		// Length is needed; otherwise get1v() returns empty.
					}
					else
						throw new DataError(DataError.BAD_DATA_RECEIVED);

					break;
				}
				default: throw new DataError(DataError.BAD_DATA_RECEIVED);
			};
	
			Marshal.StructureToPtr(v, p, false);	// brutal copy

			lock (libSync)
			{
				bool success=(CtSetVRegister(connectionID, p)!=0);
				if (!success)	// TTFN
				{
					Marshal.FreeCoTaskMem(p);
					// A refused write is reported like a refused read: an out-of-range index as such.
					throw new DataError(errorCode()==ERROR_CT_RANGE ? DataError.INVALID_DATA_RANGE : DataError.NO_DATA_RECEIVED);
				}
			}
			Marshal.FreeCoTaskMem(p);
		}

		public override void getvprops(int _reg, out int xdim, out int ydim)
		{
			throw new DataError(DataError.NOT_IMPLEMENTED);
		}

		public override Object[,] getvarray(int _reg, int type)
		{
			throw new DataError(DataError.NOT_IMPLEMENTED);
		}

		public override Object[,] getvarray(int _reg, int type, System.Windows.Forms.ProgressBar pbar)
		{
			throw new DataError(DataError.NOT_IMPLEMENTED);
		}

		public override Object[] getvector(int _reg, int type, int x, int y, int xinc, int yinc, int n)
		{
			throw new DataError(DataError.NOT_IMPLEMENTED);
		}

		public override void putvector(int _reg, int type, int x, int y, Object[] data)
		{
			throw new DataError(DataError.NOT_IMPLEMENTED);
		}
			

		#endregion


        public override string ConnectionType
        {
            get
            {
				return "BinaryDLL (CTCCOM32V2.DLL)";
            }
        }



		#region IDisposable Members

		/// <summary>
		/// Cleanup method to close connection when we delete the object.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls do nothing after the first close.
			if (!this.disposed)
			{
                lock (libSync)
                {
                    if (connectionID != 0)
                    {
                        CtCloseConnection(connectionID);
                        connectionID = 0;
                    }
                }
            }

            this.disposed = true;
		}
    }
    #endregion

}

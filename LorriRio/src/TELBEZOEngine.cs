using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections;
using System.Net.Sockets;
using System.Net;

namespace LorriRio
{
	/// <summary>
	/// Owns the module handle of the controller driver library so that SafeHandle releases it once,
	/// even when the owner is finalized.
	/// </summary>
	internal class CTLibHandle : SafeHandle
	{
		[DllImport("kernel32.dll")]
		static extern IntPtr LoadLibrary(string fileName);
		[DllImport("kernel32.dll")]
		static extern bool FreeLibrary(IntPtr hModule);
		[DllImport("CTCCOM32V2.DLL")]
		public static extern uint CtUnload();
		public CTLibHandle()
			: base(IntPtr.Zero, true)
		{
		}
		public override bool IsInvalid
		{
			get {
				return IsClosed || handle == System.IntPtr.Zero;
			}
		}
		protected override bool ReleaseHandle()
		{
			// CtUnload is an export of the same library, so it has to run before FreeLibrary
			// unmaps it.
			CtUnload();
			return FreeLibrary(handle);
		}
		public void LoadFromLibrary()
		{
			handle = LoadLibrary("CTCCOM32V2.DLL");
		}
	}
	/// <summary>
	/// Base for all controller transports. It keeps static per-host tables of direct and cached
	/// connections and builds capture, symbol and axis-status reads on top of the abstract vector
	/// calls.
	/// </summary>
	public abstract class BinaryConnection
	{

		public const int VARIANT_ANY = -1;
		public const int VARIANT_INTEGER = 1;
		public const int VARIANT_UINTEGER = 2;
		public const int VARIANT_STRING = 4;
		public const int VARIANT_FLOAT = 8;
		public const int VARIANT_DOUBLE = 16;
		public const int VARIANT_BYTE = 0x80000;

		public const int ISAXISREG = 0x02000;
		public const int ISREGISTER = 0x04000;

		public const int SPECIAL_QS4_OBJECT_REGISTER = 36820;
		public const int IPO_ACCESS_VARIABLE = 36822;
		public const int QS4_CBIT_ACCESS_REGISTER = 36823;
		public const int QS4_CVAR_ACCESS_REGISTER = 36824;
		public const int QS4_MOTION_AXISMSB_INFO_REGISTER = 36828;

		public const Int32 QS4_CAPTURE_DEPTH = 500; // Capture depth for single sample capture.

		public const Int32 QS4_IO_CAPTURES = 4;
		public const Int32 QS4_DATA_CAPTURES = 8;

		public const Int32 QS4_OBJECT_CAPTURE_TIME_DELTAS = (-1);
		public const Int32 QS4_OBJECT_CAPTURE_IO = (-2);
		public const Int32 QS4_OBJECT_CAPTURE_DATA = (-3);
		public const Int32 QS4_OBJECT_CAPTURE_SETTINGS = (-4);
		public const Int32 QS4_OBJECT_NSYMBOLS = (-5);
		public const Int32 QS4_OBJECT_GET_SYMBOL = (-6);
		public const Int32 QS4_OBJECT_GET_SYMBOLTABLE_GUID = (-7);
		public const Int32 QS4_OBJECT_STOPMOTION = (-8);
		public const Int32 QS4_RW_USING_D_FUNCTIONS = (-9);
		public const Int32 QS4_MAX_MSBs = 32;

		public int debugState = 0;
		public int debugLength = 0;

		// Obtain a connection for a specified host.
		private static Hashtable connections = Hashtable.Synchronized(new Hashtable());
		private static Hashtable cachedconnections = Hashtable.Synchronized(new Hashtable());
		public static Int32 defaultTimeout = 1000;	// 1000 milliseconds by default.
		public static Int32 maxConnections = 32767;
		public static String discoveryAddress = "255.255.255.255";	// Where discoverControllers sends its request.
		protected BinaryConnection()
		{
		}

		public abstract Object get1(Object reg);
		public abstract Object[] getN(Object[] reg);
		public abstract Object[] getNX(int[] reg,Int32 size);
		public abstract string ConnectionType
		{
			get;
		}
		public abstract void put1(Object reg, Object val);
		public abstract Object get1v(Int32 reg, Int32 type, Int32 x, Int32 y);
		public abstract void put1v(Int32 reg, Int32 type, Int32 x, Int32 y, Object val);
		public abstract void getvprops(Int32 reg, out Int32 xdim, out Int32 ydim);
		public abstract Object[,] getvarray(Int32 _reg, Int32 type);
		public abstract Object[,] getvarray(Int32 _reg, Int32 type,ProgressBar pbar);
		public abstract Object[] getvector(Int32 _reg, Int32 type, Int32 x, Int32 y, Int32 xinc, Int32 yinc, Int32 n);
		public abstract void putvector(Int32 _reg, Int32 type, Int32 x, Int32 y, Object[] data);


		// BinaryConnection.discoverControllers discovers the QS4 controllers on the network.
		// returns the IP Addresses of the controllers that answered (i.e. "127.0.0.1").
		public static string[] discoverControllers()
		{
			List<string> lstIPs = new List<string>();
			String s = "TELBEZO_DISCOVERY_REQUEST V1.00: Port - " + 21892 + ".";
			UdpClient udp = null;
			try
			{
				udp = new UdpClient(21892);
				udp.EnableBroadcast = true;
				udp.Client.ReceiveTimeout = 1000;									// Give the controllers about a second to respond.
				byte[] sendbuf = Encoding.ASCII.GetBytes(s);						// Convert Strings to ASCII bytes for transmission.
				// Send the UDP Broadcast datagram to the controllers:
				udp.Send(sendbuf, sendbuf.Length, discoveryAddress, 21896);
				// Get any UDP Datagrams returned from the controllers:
				while (true)
				{
					try
					{
						Application.DoEvents();
						IPEndPoint anyIP = new IPEndPoint(IPAddress.Any, 0);
						byte[] recbuf = udp.Receive(ref anyIP);						// Wait 1 second for controllers to respond.
						s = Encoding.ASCII.GetString(recbuf, 0, recbuf.Length);
						// Only replies containing this marker count as controllers; other
						// datagrams on the port are ignored.
						Boolean isController = s.IndexOf("* Local 5300 ") >= 0;
						String IP = anyIP.Address.ToString();
						if (isController) lstIPs.Add(IP);
					}
					catch (System.Exception)		// Nothing received at expiration of ReceiveTimeout.
					{
						break;
					}
				}
				udp.Close();
			}
			catch (System.Exception)
			{
				// Any failure, such as the port already being bound, gives an empty list rather
				// than a partial one, and frees the port for the next discovery.
				if (udp != null) udp.Close();
				lstIPs = new List<string>();						// Clear results.
			}
			return lstIPs.ToArray();
		}

		// Call the type-specific implementation routine handleShutdown() to handle any resource cleanup.
		public virtual void handleShutdown()
		{
            // default shutdown handler.
		}

		// Calls the shutdown handler of every direct and cached connection.
		public static void shutdown()
		{
			// Same lock as getConnection, so no connection can be added while the tables are
			// walked.
			lock (typeof(BinaryConnection))
			{
				for (IEnumerator e = connections.Values.GetEnumerator(); e.MoveNext(); ) {
					((BinaryConnection)e.Current).handleShutdown();
				}
				for (IEnumerator e = cachedconnections.Values.GetEnumerator(); e.MoveNext(); ) {
					((BinaryConnection)e.Current).handleShutdown();
				}
			}
		}
		/// <summary>
		/// Largest element count per vector transfer. Doubles are twice the size of 32-bit values,
		/// so they get half as many: 346 against 173.
		/// </summary>
		public int maxlimitfortype(int type)
		{
			switch(type)
			{
			  case VARIANT_INTEGER:
			  case VARIANT_UINTEGER:
			  case VARIANT_FLOAT:
				return BinaryIP.MAX_VARIANT_BLOCK_32BITS;
			  case VARIANT_DOUBLE:
				return BinaryIP.MAX_VARIANT_BLOCK_64BITS;
			  default:
				return BinaryIP.MAX_VARIANT_BLOCK_32BITS;
			}
		}
		/// <summary>
		/// Reads the fixed 500-sample capture in chunks of at most 173 doubles: 173, 173 and then
		/// 154.
		/// </summary>
		internal double[] getDoubleCaptureVector(Int32 objnum, Int32 propnum)
		{
			double[] data=new double[QS4_CAPTURE_DEPTH];
			int left=QS4_CAPTURE_DEPTH;
			int where=0;
			while(left>0) {
				int cnt=left>maxlimitfortype(VARIANT_DOUBLE) ? maxlimitfortype(VARIANT_DOUBLE) : left;
				left-=cnt;
				object[] vdata=null;
				try {
					vdata=getvector(SPECIAL_QS4_OBJECT_REGISTER,VARIANT_DOUBLE,objnum,propnum,where,0,cnt);
				} catch (System.Exception) {
				}
				// A failed chunk stops the read. Samples not yet read stay 0, and the array is
				// still full length.
				if(vdata==null) {
					break;
				}
				for(int i=0;i<vdata.Length;i++) {
					data[where+i]=(double) vdata[i];
				}
				where+=cnt;
			}
			return data;
		}
		/// <summary>
		/// Same chunking with 346 per call: 346 and then 154.
		/// </summary>
		internal uint[] getUnsignedIntegerCaptureVector(Int32 objnum, Int32 propnum)
		{
			uint[] data=new uint[QS4_CAPTURE_DEPTH];
			int left=QS4_CAPTURE_DEPTH;
			int where=0;
			while(left>0) {
				int cnt=left>maxlimitfortype(VARIANT_UINTEGER) ? maxlimitfortype(VARIANT_UINTEGER) : left;
				left-=cnt;
				object[] vdata=null;
				try {
					vdata=getvector(SPECIAL_QS4_OBJECT_REGISTER,VARIANT_UINTEGER,objnum,propnum,where,0,cnt);
				} catch (System.Exception) {
				}
				if(vdata==null) {
					break;
				}
				for(int i=0;i<vdata.Length;i++) {
					data[where+i]=(uint) vdata[i];
				}
				where+=cnt;
			}
			return data;
		}
		public double[] getCaptureDT()
		{
			return getDoubleCaptureVector(QS4_OBJECT_CAPTURE_TIME_DELTAS,0);
		}
		public uint[] getCaptureIO(Int32 n)
		{
			return getUnsignedIntegerCaptureVector(QS4_OBJECT_CAPTURE_IO,n);
		}
		public double[] getCaptureData(Int32 n)
		{
			return getDoubleCaptureVector(QS4_OBJECT_CAPTURE_DATA,n);
		}
		/// <summary>
		/// The controller returns 236 bytes of axis status, decoded in order in the platform's byte
		/// order (little-endian on Windows). Any other length gives null.
		/// </summary>
		public MSBINFO getMSBInfo(Int32 axis)
		{
			object[] objarray=getvector(QS4_MOTION_AXISMSB_INFO_REGISTER,VARIANT_BYTE,axis,0,0,0,236);
			if(objarray.Length!=236) return null;
			byte[] barray=new byte[objarray.Length];
			for(int i=0;i!=objarray.Length;i++) {
				barray[i]=Convert.ToByte(objarray[i]);
			}
			MSBINFO info=new MSBINFO();
			int idx=0;
			info.version=BitConverter.ToInt16(barray,idx);idx+=2;
			info.maxMSBs=BitConverter.ToInt16(barray,idx);idx+=2;
			info.fpos=BitConverter.ToDouble(barray,idx);idx+=8;
			info.tpos=BitConverter.ToDouble(barray,idx);idx+=8;
			info.mpos=BitConverter.ToDouble(barray,idx);idx+=8;
			info.perr=BitConverter.ToDouble(barray,idx);idx+=8;
			info.vel=BitConverter.ToDouble(barray,idx);idx+=8;
			info.fault1=BitConverter.ToInt32(barray,idx);idx+=4;
			info.faulted=barray[idx];idx+=1;
			info.pstate=barray[idx];idx+=1;
			info.QS2_Status=barray[idx];idx+=1;
			// Skips one pad byte so the following UInt16 fields start at offset 52.
			idx+=1;

			info.faultFunction=BitConverter.ToUInt16(barray,idx);idx+=2;
			info.faultOpcode=BitConverter.ToUInt16(barray,idx);idx+=2;
			info.faultMSB=BitConverter.ToUInt16(barray,idx);idx+=2;
			info.faultMSBLine=BitConverter.ToUInt16(barray,idx);idx+=2;
			// Three per-MSB tables of 32 entries follow at offset 60: 32 state bytes, 32 substate
			// bytes and 32 UInt16 line numbers, ending at byte 188.
			for(int i=0;i!=QS4_MAX_MSBs;i++,idx++) {
				info.state[i]=barray[idx];
			}
			for(int i=0;i!=QS4_MAX_MSBs;i++,idx++) {
				info.substate[i]=barray[idx];
			}
			for(int i=0;i!=QS4_MAX_MSBs;i++,idx+=2) {
				info.currentLine[i]=BitConverter.ToUInt16(barray,idx);
			}
			return info;
		}
		/// <summary>
		/// The settings are 8 capture slots stored as flat triples (register/object, property,
		/// type), 24 integers in all. Any other count raises DataError.
		/// </summary>
		public CaptureSettings getCaptureSettings()
		{
			Int32[] _array=new Int32[QS4_DATA_CAPTURES*3];
			object[] ta=getvector(SPECIAL_QS4_OBJECT_REGISTER,VARIANT_INTEGER,QS4_OBJECT_CAPTURE_SETTINGS,0,0,0,QS4_DATA_CAPTURES*3);
			if(ta.Length!=_array.Length) throw new DataError();
			for(int i=0;i<_array.Length;i++) {
				_array[i]=Convert.ToInt32(ta[i]);
			}
			CaptureSettings settings=new CaptureSettings();
			int n=0;
			for(int i=0;i<QS4_DATA_CAPTURES;i++) {
				settings.RegisterOrObjectNumber[i]=_array[n++];
				settings.PropertyNumber[i]=_array[n++];
				settings.CaptureType[i]=_array[n++];
			}
			return settings;
		}
		/// <summary>
		/// Writes the same 24-integer triple layout that getCaptureSettings reads.
		/// </summary>
		public void putCaptureSettings(CaptureSettings capset)
		{
			Object[] _array=new Object[QS4_DATA_CAPTURES*3];
			int n=0;
			for(int i=0;i<QS4_DATA_CAPTURES;i++) {
				_array[n++]=capset.RegisterOrObjectNumber[i];
				_array[n++]=capset.PropertyNumber[i];
				_array[n++]=capset.CaptureType[i];
			}
			putvector(SPECIAL_QS4_OBJECT_REGISTER,VARIANT_INTEGER,QS4_OBJECT_CAPTURE_SETTINGS,0,_array);
		}
		/// <summary>
		/// Returns -1 on any failure, so callers can tell an error apart from an empty table.
		/// </summary>
		public Int32 getSymbolTableCount() {
			try {
				Object t=get1v(SPECIAL_QS4_OBJECT_REGISTER,VARIANT_INTEGER,QS4_OBJECT_NSYMBOLS,0);
				int count=Convert.ToInt32(t);
				return count;
			} catch (System.Exception) {
				return -1;
			}
		}
		public object get1vWithError(Int32 reg, Int32 type, Int32 x, Int32 y)
		{
			try {
				return get1v(reg,type,x,y);
			} catch (System.Exception) {
				return null;
			}
		}
		/// <summary>
		/// Symbol vector layout: three integers (register/object, property, type), then the name as
		/// one character code per element, ending at the first 0. debugState records how far
		/// parsing got before a failure.
		/// </summary>
		public Symbol getSymbol(Int32 n) {
			try {
				debugState=1;
				object[] _array=getvector(SPECIAL_QS4_OBJECT_REGISTER,VARIANT_INTEGER,QS4_OBJECT_GET_SYMBOL,n,0,0,BinaryIP.MAX_VARIANT_BLOCK_32BITS);
				debugState=2;
				if(_array==null) return null;
				// Needs the three header values plus at least one name slot.
				if(_array.Length<4) return null;
				debugState=3;
				Symbol symbol=new Symbol();
				int x=0;
				debugState=4;
				symbol.RegisterOrObjectNumber=Convert.ToInt32(_array[x++]);
				symbol.PropertyNumber=Convert.ToInt32(_array[x++]);
				symbol.SymbolType=Convert.ToInt32(_array[x++]);
				debugState=5;
				symbol.Name="";
				debugState=6;
				debugLength=_array.Length;
				for(;x<_array.Length;x++) {
					Int32 v=Convert.ToInt32(_array[x]);
					if(v==0) {
						break;
					}
					symbol.Name+=Convert.ToChar(v);
				}
				debugState=7;
				return symbol;
			} catch (System.Exception)
			{
				return null;
			}
		}
		/// <summary>
		/// The GUID comes back as one character code per element, up to the first 0. Any failure
		/// gives an empty string.
		/// </summary>
		public String getSymbolTableGUID() {
			try {
				Object[] _array=getvector(SPECIAL_QS4_OBJECT_REGISTER,VARIANT_INTEGER,QS4_OBJECT_GET_SYMBOLTABLE_GUID,0,0,0,BinaryIP.MAX_VARIANT_BLOCK_32BITS);
				if(_array==null) return "";
				String s="";
				for(int i=0;i<_array.Length;i++) {
					Int32 v=Convert.ToInt32(_array[i]);
					if(v==0) {
						break;
					}
					s+=Convert.ToChar(v);
				}
				return s;
			} catch (System.Exception) {
				return "";
			}
		}
		// connections hash can hold 'none'/DLL and 'udp' and 'tcp' connections.
		public static Int32 ConnectionCount
		{
			get { return cachedconnections.Count+connections.Count; }
		}
		// This method is used by all the QS4 engine binding protocol implementations
		// to ensure engine objects/properties are fairly standard and so that error
		// handling it performed.
		public static UInt16 _ConvertToRegisterNumber(Object _reg)
		{
			if(_reg==null) throw new DataError(DataError.INVALID_REG);
			UInt16 _regnum;
			try {
				_regnum=Convert.ToUInt16(_reg);
			} catch(OverflowException) {
				throw new DataError(DataError.INVALID_REG);
			} catch(ArgumentException) {
				throw new DataError(DataError.INVALID_REG);
			} catch(FormatException) {
				throw new DataError(DataError.INVALID_REG);
			}
			return _regnum;
		}
		/// <summary>
		/// Same mapping for values, using the Int32 range and error INVALID_DATA.
		/// </summary>
		public static Int32 _ConvertToValue(Object _val) {
			if(_val==null) throw new DataError(DataError.INVALID_DATA);
			Int32 num;
			try {
				num=Convert.ToInt32(_val);
			} catch(OverflowException) {
				throw new DataError(DataError.INVALID_DATA);
			} catch(ArgumentException) {
				throw new DataError(DataError.INVALID_DATA);
			} catch(FormatException) {
				throw new DataError(DataError.INVALID_DATA);
			}
			return num;
		}

		// returns 1 for a host name ending in + (caching connection), otherwise 0.
		public static Int32 getCachedType(String host) {
			//
			// + and - at the end of the host name indicate if it is okay and does not hurt for
			// the client to access the controller on a limited port connection.
			//
			if(host.EndsWith("+")) {		// Good to create separate connections if needed.
				return 1;                   // Caching Connection.
			} else {
				return 0;				// Direct, No Caching.
			}
		}

		// getConnection - Obtain a connection to talk to a QS4 engine.  Multiple instances of TELBEZOEngine to the same
		// host will typically share this BinaryConnection object.  The host name determines how the qs4 engine is 
		// talked to - via the DLL, or UDP or a TCP connection.  Whether to cache or not is merged with the UDP or TCP
		// specification in the host string.  e.g. to get an cached UDP connection the host name is: ctudp=service.qs4+
		// (i.e. append + for cached connection)
		public static BinaryConnection getConnection(String host)
		{
			lock(typeof(BinaryConnection)) {
				// At most one trailing '+' and then one '-' are removed. "host+" and "host"
				// therefore map to the same direct connection.
				if(host.EndsWith("+")) {
					host=host.Substring(0,host.Length-1);
				}
				if(host.EndsWith("-")) {
					host=host.Substring(0,host.Length-1);
				}
				// Lowercases the name and adds "ctudp=" when no transport prefix is given. For
				// example, "Ctl1" becomes key "ctudp=ctl1".
				host=toLogicalType(host);
				BinaryConnection item=(BinaryConnection) connections[host];
				if(item==null) {
					// Once maxConnections direct connections exist, a new host gets null instead
					// of a connection.
					if(connections.Count>=maxConnections) return null;
					if(host.StartsWith("ctudp=")) {
						try {
							item=new BinaryUDP(host.Substring(6));
							connections[host]=item;		// Cacheing occurs at another level.
							return item;
						} catch (System.IO.IOException) {
							return null;
						}
					}
					if(host.StartsWith("cttcp=")) {
						try {
							item=new BinaryTCP(host.Substring(6));
							connections[host]=item;		// Cacheing occurs at another level.
							return item;
						} catch (System.IO.IOException) {
							return null;
						}
					}
					if(host.StartsWith("ctdll=")) {
						try {
							item=new BinaryDLL(host.Substring(6));
							connections[host]=item;		// Cacheing occurs at another level.
							return item;
						} catch (DataError) {
							return null;
						}
					}
				} else
					return item;
				// Reached when the prefix is none of ctudp=, cttcp= or ctdll=. toLogicalType only
				// adds a prefix when none is present, so an empty host name still ends up here.
				return null;						// Not Found.
			}
		}
		/// <summary>
		/// Cached connections are keyed by host plus '+' when multiple reads are allowed and '-'
		/// otherwise, so one host can have one of each kind.
		/// </summary>
		public static BinaryConnection getCachedConnection(String host,bool canReadMultiple) {
			lock(typeof(BinaryConnection)) {
				BinaryConnection item=(BinaryConnection) cachedconnections[host+((canReadMultiple)?'+':'-')];
				if(null==item)
				{
					item=getConnection(host);
					if(null==item)
						return null;
					// Removes the host entry (keyed by its toLogicalType name) from the direct table
					// so that the BinaryCache wrapper holds the connection it was built on.
					connections.Remove(toLogicalType(host));
					BinaryCache cache=new BinaryCache(item,canReadMultiple);
					cachedconnections[host+((canReadMultiple)?'+':'-')]=cache;
					return cache;
				} else {
					return item;
				}
			}
		}
		/// <summary>
		/// An empty name is returned unchanged and gets no default prefix.
		/// </summary>
		internal static string toLogicalType(string host)
		{
			if(host.Length==0) return host;
			host=host.ToLower();
			if(host.StartsWith("ctudp=")) return host;
			else
				if(host.StartsWith("cttcp=")) return host;
			else
				if(host.StartsWith("ctdll=")) return host;
			else
				return "ctudp="+host;
		}
	}
}

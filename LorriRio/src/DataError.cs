/*
 * An exception that carries an integer error code, with Message built from that code. The negative
 * codes describe controller and data errors, and the positive ones describe host, socket and
 * library errors. The code survives serialization under the name "error".
 */
using System;
using System.Runtime.Serialization;

namespace LorriRio
{
    [Serializable()]
    public class DataError : Exception, ISerializable
    {
        /// <summary>
        /// Stays 0 (UNKNOWN) when the parameterless constructor is used, and Message then reads
        /// "Unknown error (0)".
        /// </summary>
        public int error=0;
        public const int INVALID_REG	   = -1000;
        public const int CON_CHECKSUM_OR_PKT_ERROR	= -1001;
        public const int INVALID_DATA_RANGE		   = -1002;
        public const int INVALID_DATA			   = -1003;
        public const int FILE_NOT_FOUND			   = -1004;
        public const int UNKNOWN = 0;
        public const int HOST_ERROR = 1;		/* Host handling error */
        public const int SOCKET_OPEN_ERROR= 2;/* Error opening socket */
        public const int NO_DATA_RECEIVED = 3;/* No data received */
        public const int BAD_HEADER_RECEIVED=4;/* Bad header received */
        public const int BAD_DATA_RECEIVED = 5;/* Bad data received */
        public const int TCP_CONNECT_ERROR = 6;/* TCP connect error */
	    public const int DLL_BAD_HOST_STRING = 7; /* DLL - Bad host string */
	    public const int DLL_CONNECTION_ERROR = 9; /* DLL - could not connect to host */
	    public const int DLL_MISSING = 10; /* DLL - Error open, reading or binding */
	    public const int NOT_IMPLEMENTED = 11;	/* Function not implemented */
	    public const int SOCKET_RX_TIMEOUT = 12; /* TCP Socket receive timeout */
        
        /// <summary>
        /// Restores the code that GetObjectData stored. Both sides must use the same key, "error".
        /// </summary>
        protected DataError(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            error = info.GetInt32("error");
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call stores the standard exception fields before the code is added.
            base.GetObjectData(info, context);
            info.AddValue("error", error);
        }

        public DataError()
        {
        }

        public DataError(int error)
        {
            this.error = error;
        }

        /// <summary>
        /// Any message given to the base class is ignored. The text always comes from the code.
        /// </summary>
        public override String Message
        {
            get { return decodeMessage(); }
        }
        
        /// <summary>
        /// A code with no case, such as 8 or UNKNOWN, falls through to "Unknown error (8)" or
        /// "Unknown error (0)".
        /// </summary>
        internal String decodeMessage()
        {
            switch (error)
            {
                case INVALID_REG: return "Invalid register number";
                case CON_CHECKSUM_OR_PKT_ERROR: return "Controller reported checksum or end-of-packet error";
                case INVALID_DATA_RANGE: return "Invalid data - value out of range";
                case INVALID_DATA: return "Invalid data";
                case FILE_NOT_FOUND: return "Controller reported file not found";
                case HOST_ERROR: return "Cannot determine host IP address";
                case SOCKET_OPEN_ERROR: return "Cannot open socket to host";
                case NO_DATA_RECEIVED: return "No data received";
                case BAD_HEADER_RECEIVED: return "Bad header received";
                case BAD_DATA_RECEIVED: return "Bad data received";
                case TCP_CONNECT_ERROR: return "Cannot connect via TCP to host";
                case DLL_BAD_HOST_STRING: return "Invalid host (connection) parameter string";
                case DLL_CONNECTION_ERROR: return "Could not connect to host";
                case DLL_MISSING: return "Missing DLL";
                case NOT_IMPLEMENTED: return "Not Implemented";
                case SOCKET_RX_TIMEOUT: return "Timed out on socket receive data";
            }
            return "Unknown error (" + error + ")";
        }
    }
}

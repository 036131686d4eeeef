/*
 * A managed copy of the axis information fields, with the same names and types as
 * VARIANT_MSB_AXIS_INFO_BLOCK. The per-MSB arrays are sized by BinaryConnection.QS4_MAX_MSBs
 * instead of a fixed buffer.
 */
using System;

namespace LorriRio
{
    public class MSBINFO
    {
        public Int16 version;
        public Int16 maxMSBs;
        public Double fpos;
        public Double tpos;
        public Double mpos;
        public Double perr;
        public Double vel;
        public Int32 fault1;
        public byte faulted;
        public byte pstate;
        public byte QS2_Status;
        public byte filler1;
        public UInt16 faultFunction;
        public UInt16 faultOpcode;
        public UInt16 faultMSB;
        public UInt16 faultMSBLine;
        public byte[] state = new byte[BinaryConnection.QS4_MAX_MSBs];
        public byte[] substate = new byte[BinaryConnection.QS4_MAX_MSBs];
        public UInt16[] currentLine = new UInt16[BinaryConnection.QS4_MAX_MSBs];
    }
}

using System;
using System.Runtime.InteropServices;

namespace LorriRio
{
    /// <summary>
    /// Block packet: a 36-byte header followed by a 1384-byte payload, 1420 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public unsafe struct VARIANT_STORAGE_BLOCK
    {
        [FieldOffset(0)]
        public Int32 type;
        [FieldOffset(4)]
        public byte precision;	/* how many decimal places caller wants */
        [FieldOffset(5)]
        public byte flags;		/* float conversion mode */
        [FieldOffset(6)]
        public byte cmd;		/* message id */
        [FieldOffset(7)]
        public byte pad;
        [FieldOffset(8)]
        public Int16 taskhandle;	/* handle to (task) task */
        [FieldOffset(10)]
        public Int16 slength;	/* length of string, if any */
        [FieldOffset(12)]
        public Int32 col;		/* vector col, only needed when all values are vectors  */
        [FieldOffset(16)]
        public Int32 row;		/* vector row, only needed when all values are vectors  */
        [FieldOffset(20)]
        public Int32 numAccess;		/* number to access, usually max */
        [FieldOffset(24)]
        public Int32 rowInc;
        [FieldOffset(28)]
        public Int32 colInc;
        [FieldOffset(32)]
        public Int32 arraysizeCols;
        /// <summary>
        /// All views overlay the same 1384 bytes. 346 four-byte values or 173 doubles fill it
        /// exactly.
        /// </summary>
        [FieldOffset(36)]
        public fixed byte ucbValue[1384];
        [FieldOffset(36)]
        public fixed int ibValue[346];
        [FieldOffset(36)]
        public fixed uint uibValue[346];
        [FieldOffset(36)]
        public fixed float fbValue[346];
        [FieldOffset(36)]
        public fixed double dbValue[173];
        /// <summary>
        /// The axis info view uses only the first 188 bytes of the payload.
        /// </summary>
        [FieldOffset(36)]
        public VARIANT_MSB_AXIS_INFO_BLOCK axisInfo;
    }
}

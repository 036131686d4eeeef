using System;
using System.Runtime.InteropServices;

namespace LorriRio
{
    /// <summary>
    /// The 36-byte header of VARIANT_STORAGE_BLOCK. Its offsets must stay the same as the block's
    /// own header.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public unsafe struct VARIANT_STORAGE_BLOCK_HEADER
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
        /// <summary>
        /// numAccess, rowInc and colInc give how many elements to step through and the stride for
        /// each move.
        /// </summary>
        [FieldOffset(20)]
        public Int32 numAccess;		/* number to access, usually max */
        [FieldOffset(24)]
        public Int32 rowInc;
        [FieldOffset(28)]
        public Int32 colInc;
        [FieldOffset(32)]
        public Int32 arraysizeCols;
    }
}

using System;
using System.Runtime.InteropServices;

namespace LorriRio
{
    /// <summary>
    /// The first 20 bytes shared by every packet. Offsets must match the same fields in the other
    /// storage structs.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct VARIANT_STORAGE_HEADER
    {
        [FieldOffset(0)]
        public Int32 type;
        [FieldOffset(4)]
        public byte precision;	/* how many decimal places caller wants */
        [FieldOffset(5)]
        public byte flags;		/* float conversion mode */
        /// <summary>
        /// cmd tells the controller which operation this packet requests.
        /// </summary>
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
    }
}

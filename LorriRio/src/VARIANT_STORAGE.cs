using System;
using System.Runtime.InteropServices;

namespace LorriRio
{
    /// <summary>
    /// A single-value wire packet: a 20-byte header followed by one value.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public unsafe struct VARIANT_STORAGE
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
        /// These fields all share offset 20. type decides which one is valid, and writing one
        /// overwrites the others.
        /// </summary>
        [FieldOffset(20)]
        public Int32 iValue;
        [FieldOffset(20)]
        public UInt32 uiValue;
        [FieldOffset(20)]
        public float fValue;
        [FieldOffset(20)]
        public double dValue;
        /// <summary>
        /// A string payload of up to 224 bytes makes the packet 244 bytes long. slength gives the
        /// used length.
        /// </summary>
        [FieldOffset(20)]
        public fixed byte sValue[224];
    }
}

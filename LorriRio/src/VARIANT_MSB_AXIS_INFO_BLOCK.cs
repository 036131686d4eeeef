/*
 * Maps the axis information block byte for byte. With Pack = 1 and explicit offsets there is no
 * padding, so the doubles start at 4, 12, 20, 28 and 36 rather than on 8-byte boundaries. The
 * three fixed arrays hold 32 entries each and need an unsafe context. VARIANT_STORAGE_BLOCK
 * overlays this struct at offset 36 as axisInfo.
 */
using System;
using System.Runtime.InteropServices;

namespace LorriRio
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public unsafe struct VARIANT_MSB_AXIS_INFO_BLOCK
    {
        [FieldOffset(0)]
        public Int16 version;
        [FieldOffset(2)]
        public Int16 maxMSBs;
        [FieldOffset(4)]
        public double fpos;
        [FieldOffset(12)]
        public double tpos;
        [FieldOffset(20)]
        public double mpos;
        [FieldOffset(28)]
        public double perr;
        [FieldOffset(36)]
        public double vel;
        [FieldOffset(44)]
        public Int32 fault1;
        [FieldOffset(48)]
        public byte faulted;
        [FieldOffset(49)]
        public byte pstate;
        [FieldOffset(50)]
        public byte QS2_Status;
        [FieldOffset(51)]
        public byte filler1;
        [FieldOffset(52)]
        public UInt16 faultFunction;
        [FieldOffset(54)]
        public UInt16 faultOpcode;
        [FieldOffset(56)]
        public UInt16 faultMSB;
        [FieldOffset(58)]
        public UInt16 faultMSBLine;
        [FieldOffset(60)]
        public fixed byte state[32];
        [FieldOffset(92)]
        public fixed byte substate[32];
        /// <summary>
        /// 32 UInt16 values take 64 bytes, so the block ends at byte 188.
        /// </summary>
        [FieldOffset(124)]
        public fixed UInt16 currentLine[32];
    }
}

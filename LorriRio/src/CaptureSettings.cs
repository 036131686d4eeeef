/*
 * Holds capture slot setup as three parallel arrays with one entry per slot, sized by
 * QS4_DATA_CAPTURES. CaptureType holds a CAPTURE_* code, and CAPTURE_NONE marks an unused slot.
 */
using System;

namespace LorriRio
{
    public class CaptureSettings
    {
        public const int CAPTURE_NONE = -1;
        public const int CAPTURE_OBJ = 0;
        public const int CAPTURE_REG = 1;
        public const int CAPTURE_AREG = 2;

        public Int32[] RegisterOrObjectNumber = new Int32[BinaryConnection.QS4_DATA_CAPTURES];
        public Int32[] PropertyNumber = new Int32[BinaryConnection.QS4_DATA_CAPTURES];
        public Int32[] CaptureType = new Int32[BinaryConnection.QS4_DATA_CAPTURES];
    }
}

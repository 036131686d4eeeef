/*
 * A symbol-table entry whose SymbolType packs two flag bits, ISREGISTER and ISAXISREG, together
 * with a value type. The properties separate them to give a register test, a string test and a
 * capture category. ToString returns Name, so the entry shows its name in lists.
 */
using System;

namespace LorriRio
{
    public class Symbol
    {
        public Int32 RegisterOrObjectNumber;
        public Int32 PropertyNumber;
        public Int32 SymbolType;
        public String Name;

        public bool IsRegister
        {
            get
            {
                return (SymbolType & BinaryConnection.ISREGISTER) > 0;
            }
        }

        public bool IsString
        {
            get
            {
                return VariantType == BinaryConnection.VARIANT_STRING;
            }
        }

        public bool IsAxisRegister
        {
            get
            {
                return (SymbolType & BinaryConnection.ISAXISREG) > 0;
            }
        }

        /// <summary>
        /// The axis flag is checked first, so a symbol with both flags set maps to CAPTURE_AREG. A
        /// symbol with neither flag maps to CAPTURE_OBJ.
        /// </summary>
        public int CaptureType
        {
            get
            {
                if (IsAxisRegister)
                    return CaptureSettings.CAPTURE_AREG;
                else
                    return IsRegister ? CaptureSettings.CAPTURE_REG : CaptureSettings.CAPTURE_OBJ;
            }
        }

        public int VariantType
        {
            get
            {
                // Clears both flag bits, leaving only the value type for comparison with
                // BinaryConnection's VARIANT_* constants.
                return SymbolType & (~BinaryConnection.ISREGISTER) & (~BinaryConnection.ISAXISREG);
            }
        }

        public override string ToString()
        {
            return Name;
        }

    }
}

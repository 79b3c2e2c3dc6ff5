/*
 * Carries a Palladium error code and text, which ToString shows in place of the usual message and
 * stack trace.
 */
using System;

namespace LorraRex.Reptile.Integration.IQRetail.Services.Palladium
{
    class PalladAPIException : Exception
    {
        public int PalladErrorCode 
        {
            get;
            private set;
        }
        public string PalladErrorString 
        {
            get;
            private set;
        }
        public PalladAPIException(int palladErrorCode, string palladErrorString) 
        {
            PalladErrorCode = palladErrorCode;
            PalladErrorString = palladErrorString;
        }

        public override string ToString()
        {
            // For example, code 12 with text "Locked" gives "Code: 12  PalladiumErrorString:
            // Locked".
            return "Code: " + PalladErrorCode.ToString() + "  PalladiumErrorString: " + PalladErrorString;
        }
    }
}

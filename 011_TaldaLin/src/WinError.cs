using System.Linq;

//******************************************************************************************************
// Win32 error code macros/constants.
//
// From winerror.h:
//
// HRESULT values are 32 bit values laid out as follows:
//
//       1 1 1 1 1 1 1 1 1 1 2 2 2 2 2 2 2 2 2 2 3 3
//       3 2 1 0 9 8 7 6 5 4 3 2 1 0 9 8 7 6 5 4 3 2 1 0
//      +-+-+-+-+-+---------------------+-------------------------------+
//      |S|R|C|N|r|    Facility         |               Code            |
//      +-+-+-+-+-+---------------------+-------------------------------+
//
//      where
//
//          S - Severity - indicates success/fail
//
//              0 - Success
//              1 - Fail (COERROR)
//
//          R - reserved portion of the facility code, corresponds to NT's
//              second severity bit.

//          C - reserved portion of the facility code, corresponds to NT's
//              C field.

//          N - reserved portion of the facility code. Used to indicate a
//              mapped NT status value.

//          r - reserved portion of the facility code. Reserved for internal
//              use. Used to indicate HRESULT values that are not status
//              values, but are instead message ids for display strings.

//          Facility - is the facility code

//          Code - is the facility's status code

namespace TaldaLin
{
    /// <summary>
    /// HRESULT constants and a builder following the bit layout above.
    /// </summary>
    public static class WinError
    {
        // HRESULT-like values
        public const int S_OK = 0;

        /// <summary>
        /// Success with a "false" meaning. It passes a severity-bit test, so check it explicitly
        /// where it matters.
        /// </summary>
        public const int S_FALSE = 1;

        /// <summary>
        /// Severity bit set, so the value is negative as an int. unchecked allows the cast from a
        /// uint literal.
        /// </summary>
        public const int E_FAIL = unchecked((int)0x80004005);

        public const int E_INVALIDARG = unchecked((int)0x80070057);

        // Severity

        public const uint SEVERITY_SUCCESS = 0;

        /// <summary>
        /// Shifted into bit 31 by MAKE_HRESULT.
        /// </summary>
        public const uint SEVERITY_ERROR = 1;

        // Make result code from parts

        public static int MAKE_HRESULT(uint sev, uint fac, uint code)
        {
            // sev must be 0 or 1, and fac and code must fit their fields, or bits overlap. For
            // example, (1, 7, 0x57) gives 0x80070057, equal to E_INVALIDARG.
            return unchecked((int)((sev << 31) | (fac << 16) | (code)));
        }
    }
}

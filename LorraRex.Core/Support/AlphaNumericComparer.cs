/*
 * Compares strings with the Windows StrCmpLogicalW call, so runs of digits compare by numeric
 * value and "file2" sorts before "file10".
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace LorraRex.Core.Support
{
    public class AlphaNumericComparer : IComparer<string>
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        static extern int StrCmpLogicalW(string psz1, string psz2);

        /// A.k.a explorer sort of strings with nunbers
        public int Compare(string x, string y)
        {
            var xIsNull = string.IsNullOrWhiteSpace(x);
            var yIsNull = string.IsNullOrWhiteSpace(y);
            // Null, empty and whitespace-only strings all count as blank. A blank string sorts
            // before any non-blank one, two blanks are equal, and so StrCmpLogicalW only ever gets
            // non-blank text.
            if(xIsNull != yIsNull)
            {
                return xIsNull ? -1 : 1;
            }
            if(xIsNull)
            {
                return 0;
            }
            return StrCmpLogicalW(x, y);
        }
    }

}

/*
 * Guard that throws an exception naming the expected type when a value is null, and otherwise
 * returns it so calls can be nested.
 */
using System;

namespace LorraRex.Core.OpenXML.Spreadsheet
{
    public static class ExcelHelpers
    {
        internal static TObject AssertExists<TObject>(TObject obj)
        {
            if (obj == null)
            {
                throw new Exception("Missing document object: " + typeof(TObject).Name);
            }

            return obj;
        }
    }
}

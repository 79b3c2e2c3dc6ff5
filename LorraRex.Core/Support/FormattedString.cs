/*
 * Defines strings that normalise themselves on assignment. The Value setter passes each non-null
 * value through a subclass's FormatString and stores the result, while null is stored unchanged.
 * Three subclasses trim whitespace at both ends, at the start or at the end. The fixed-length
 * variant takes its length in the constructor and has no export attribute of its own.
 */
using System;
using System.ComponentModel.Composition;

namespace LorraRex.Core.Support
{
    [InheritedExport(typeof(IFormattedString))]
    public abstract class FormattedString : IFormattedString
    {
        string value;
        public string Value
        {
            get
            {
                return value;
            }
            set
            {
                // Null skips formatting, so FormatString never receives null.
                if (value != null)
                    value = FormatString(value);
                this.value = value;
            }
        }
        protected abstract string FormatString(string value);
    }
    [Export(typeof(IFormattedString))]
    public class TrimmedString : FormattedString
    {
        protected override string FormatString(string value)
        {
            return value.Trim();
        }
    }
    [Export(typeof(IFormattedString))]
    public class StartTrimmedString : FormattedString
    {
        protected override string FormatString(string value)
        {
            return value.TrimStart();
        }
    }
    [Export(typeof(IFormattedString))]
    public class EndTrimmedString : FormattedString
    {
        protected override string FormatString(string value)
        {
            return value.TrimEnd();
        }
    }
    public class StartTrimmedFixedLengthString : FormattedString
    {
        private readonly int length;

        public StartTrimmedFixedLengthString(int length)
        {
            this.length = length;
        }
        protected override string FormatString(string value)
        {
            // Trims the start, pads with spaces and cuts to exactly length characters: with length
            // 5, "  ab" becomes "ab   " and " abcdefg" becomes "abcde".
            return value.TrimStart().PadRight(length).Substring(0, length);
        }
    }
}

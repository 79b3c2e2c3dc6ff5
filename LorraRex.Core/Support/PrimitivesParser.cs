/*
 * Looks up a TryParse-style delegate by target type in a fixed table and uses it to turn text into
 * a nullable value. Get<T> casts the stored delegate back to Parser<T>. As<T> returns null for
 * blank text or a failed parse instead of throwing. Strings and Type have local parsers that
 * follow the same try-pattern.
 */
using System;
using System.Collections.Generic;

namespace LorraRex.Core.Support
{
    public static class PrimitivesParser
    {
        /// <summary>
        /// Matches the signature of the framework TryParse methods, so those can be wrapped
        /// directly.
        /// </summary>
        public delegate bool Parser<T>(string value, out T result);

        /// <summary>
        /// Each delegate is keyed by the type it produces, and Get relies on that pairing for its
        /// cast.
        /// </summary>
        static Dictionary<Type, Delegate> parsers = new Dictionary<Type, Delegate>
        {
                {typeof(bool), new Parser<bool>(bool.TryParse) }
                ,{typeof(byte), new Parser<byte>(byte.TryParse)}
                ,{typeof(sbyte), new Parser<sbyte>(sbyte.TryParse)}
                ,{typeof(short), new Parser<short>(short.TryParse)}
                ,{typeof(ushort), new Parser<ushort>(ushort.TryParse)}
                ,{typeof(char), new Parser<char>(char.TryParse)}
                ,{typeof(int), new Parser<int>(int.TryParse)}
                ,{typeof(uint), new Parser<uint>(uint.TryParse)}
                ,{typeof(long), new Parser<long>(long.TryParse)}
                ,{typeof(ulong), new Parser<ulong>(ulong.TryParse)}
                ,{typeof(float), new Parser<float>(float.TryParse)}
                ,{typeof(double), new Parser<double>(double.TryParse)}
                ,{typeof(decimal), new Parser<decimal>(decimal.TryParse)}
                ,{typeof(DateTime), new Parser<DateTime>(DateTime.TryParse)}
                ,{typeof(TimeSpan), new Parser<TimeSpan>(TimeSpan.TryParse)}
                ,{typeof(string), new Parser<string>(TryParseString)}
                ,{typeof(Guid), new Parser<Guid>(Guid.TryParse)}
                ,{typeof(Type), new Parser<Type>(TryGetType)}
        };

        public static Parser<T> Get<T>()
        {
            // A type missing from the table throws KeyNotFoundException.
            return (Parser<T>)parsers[typeof(T)];
        }

        public static T? As<T>(string text)
            where T : struct
        {
            return As<T>(text, Get<T>()); //returns the one you can parse out of this type
        }
        public static T? As<T>(string text, Parser<T> parser)
            where T : struct
        {
            T result;
            // Whitespace-only text gives null without calling the parser. For int, " 42 " is not
            // blank and parses to 42, while "x" gives null.
            return string.IsNullOrWhiteSpace(text) || !parser(text, out result) ? (T?)null : result;
        }
        static bool TryParseString(string text, out string value)
        {
            value = text;
            // Any non-null text parses as itself.
            return text != null;
        }
        static bool TryGetType(string text, out Type value)
        {
            try
            {
                // Type.GetType returns null for an unknown name without throwing, which is reported
                // as a failed parse.
                value = Type.GetType(text);
                return value != null;
            }
            catch { }
            // Reached only when GetType throws, so the out value is still assigned.
            value = null;
            return false;
        }
    }
}

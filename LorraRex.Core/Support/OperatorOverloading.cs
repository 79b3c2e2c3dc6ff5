using System;

namespace LorraRex.Core.Support
{
    /// <summary>
    /// --- IMPORTANT ---
    /// These operator overloads are to be used ONLY in extreme cases as they order of magnitude
    /// slower than the built-in Equals function on either classes or generic types.
    /// If you know your are comparing classes then use Equals. if you know you are comparing value-types (eg structs)
    ///  then use the default comparer for that type. To be honest if you are using == then you should probrably be using Equals
    /// anyway in most cases.
    /// </summary>
    public static class OperatorOverloading
    {
        /// <summary>
        /// Indicates wether two classes or value types are the same.
        /// This is created in case you can't override == for your type. it basically
        /// replicates the functionality
        /// </summary>
        public static bool OperatorEquals(object x, object y)
        {
            //We try and use the not null one as the one compared upon
            //(the one that would usually appear to the right except in the case operating with string literal)
            if (x == null) { x = y; y = null; }
            // After the swap, x is null only when both were null, which counts as equal; otherwise
            // Equals runs on the non-null side and gets the other, possibly null.
            return (x == null) ? true : x.Equals(y);
        }

        /// <summary>
        /// Indicates wether two classes or value types are not the same.
        /// </summary>
        public static bool OperatorNotEquals(object x, object y)
        {
            // Exactly the negation, so both-null gives false here.
            return !OperatorEquals(x, y);
        }
    }
}

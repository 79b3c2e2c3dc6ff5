/*
 * Declares three enums with fixed integer values: an instance number from 0 to 9, a language
 * choice, and a debug logging switch. Each is marked with TypeIdentifier, so the runtime treats it
 * as equivalent to the same-named type in the COM type library with that GUID.
 */
namespace Encore
{
    using System.Runtime.InteropServices;
    
    
    [TypeIdentifier("8c5efc94-03e1-4129-b705-973023db849e", "Encore.Instance")]
    public enum Instance
    {
        
        EncoreInstance_0 = 0,
        
        EncoreInstance_1 = 1,
        
        EncoreInstance_2 = 2,
        
        EncoreInstance_3 = 3,
        
        EncoreInstance_4 = 4,
        
        EncoreInstance_5 = 5,
        
        EncoreInstance_6 = 6,
        
        EncoreInstance_7 = 7,
        
        EncoreInstance_8 = 8,
        
        EncoreInstance_9 = 9,
    }
    
    [TypeIdentifier("8c5efc94-03e1-4129-b705-973023db849e", "Encore.Language")]
    public enum Language
    {
        
        /// <summary>
        /// The integer values, not the names, are what pass to the COM library, so renumbering a
        /// member changes what the library receives.
        /// </summary>
        AUTO = 0,
        
        ENGLISH_US = 1,
        
        FRENCH_CANADIAN = 2,
        
        DANISH = 3,
        
        DUTCH = 4,
        
        ENGLISH = 5,
        
        FINNISH = 6,
        
        FRENCH = 7,
        
        GERMAN = 8,
        
        ITALIAN = 9,
        
        NORWEGIAN = 10,
        
        PORTUGUESE = 11,
        
        SPANISH = 12,
        
        SWEDISH = 13,
    }
    
    [TypeIdentifier("8c5efc94-03e1-4129-b705-973023db849e", "Encore.LogDetail")]
    public enum LogDetail
    {
        
        /// <summary>
        /// Zero, so a default-initialised LogDetail is ldNoDebug.
        /// </summary>
        ldNoDebug = 0,
        
        ldDebug = 1,
    }
}

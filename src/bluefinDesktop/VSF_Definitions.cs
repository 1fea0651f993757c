/*
 * Format identifiers: the magic number split into low and high 32-bit halves, and the format
 * version, 1.4.
 */
using System;

namespace bluefinDesktop
{
    class VSF_Definitions
    {
        public const UInt32 MagicNumberLo = 0x27D3A7E7; // If we flip the lo and hi portions of the magic number, 
        public const UInt32 MagicNumberHi = 0x459163A2; // the bytes appear in the reverse order in the file - hehe.
        
        public const UInt16 VersionMajor = 1;
        public const UInt16 VersionMinor = 4;
    }
}

/*
 * Bit flags for tagging files. Each value is a distinct power of two, so tags can be combined with
 * OR and tested with AND.
 */
namespace bluefinDesktop
{
    class FileTags
    {
        public const uint None = 0;
        public const uint Selsania = 1;
        public const uint EVC = 2;
        public const uint BDM_2_Go = 4;
        public const uint No_Read = 8;
        public const uint BLUEFIN = 65536;
        public const uint BLUEFIN_EEPROM = 131072;
        public const uint BLUEFIN_BOOTLOADER = 262144;
        public const uint BLUEFIN_DATABASE_FILE = 524288;
    }
}

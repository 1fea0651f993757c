/*
 * Numeric codes for application kinds, with zero meaning unknown; each value is distinct.
 */
namespace bluefinDesktop
{
    class AppType
    {
        public const uint UNKNOWN = 0;
        public const uint VSPIRE = 1;
        public const uint SPS = 2;
        public const uint BLUEFIN = 3;
        public const uint BDM_TO_GO = 4;
        public const uint BLUEFIN_NO_READ = 5;
    }
}

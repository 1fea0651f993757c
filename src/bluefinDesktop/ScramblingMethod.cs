/*
 * Codes that choose no scrambling, the SSet XOR chain, or TEA.
 */
namespace bluefinDesktop
{
    class ScramblingMethod
    {
        public const uint NONE = 0;
        public const uint SSET = 1;
        public const uint TEA = 2;
    }
}

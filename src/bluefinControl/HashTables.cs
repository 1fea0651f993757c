/*
 * PLACEHOLDER TABLES. The real security tables are held in the bluefin's firmware and are not
 * part of this source. These values only let CalculateBluefinSecurity run: a real bluefin
 * refuses the key made from them, so DoSecurity answers "Refused to connect (Rejection)".
 */
namespace bluefinControl
{
    static class HashTables
    {
        public static short[] g_ADSCRAM1 = new short[]
        {
            0x0000, 0x1111, 0x2222, 0x3333, 0x4444, 0x5555, 0x6666, 0x7777,
            0x0808, 0x1919, 0x2A2A, 0x3B3B, 0x4C4C, 0x5D5D, 0x6E6E, 0x7F7F,
        };

        public static short[] g_ADSCRAM2 = new short[]
        {
            0x0102, 0x0304, 0x0506, 0x0708, 0x090A, 0x0B0C, 0x0D0E, 0x0F10,
            0x1112, 0x1314, 0x1516, 0x1718, 0x191A, 0x1B1C, 0x1D1E, 0x1F20,
        };
    }
}

/*
 * Checks the shared helpers with xUnit. Each scrambling routine must be undone by its pair and
 * touch only its range. TEA must match a fixed vector, CRC32 must match the standard check value
 * once inverted, and SQLiseString must double single quotes.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace bluefinDesktop.Tests
{
    public class RoutinesTests
    {
        [Fact]
        public void ScramblingIsUndoneByItsPair()
        {
            byte[] arrPlain = Encoding.ASCII.GetBytes("header......scrambled part of sixteen+8");
            byte[] arrData = (byte[])arrPlain.Clone();

            // Offset 12 and length 24 scramble bytes 12 to 35 with parameter 3, so the 12-byte
            // prefix must stay unchanged.
            ScramblingRoutines.SSet(arrData, 12, 24, 3);
            Assert.NotEqual(arrPlain, arrData);
            Assert.Equal(arrPlain.Take(12), arrData.Take(12));
            ScramblingRoutines.SunSet(arrData, 12, 24, 3);
            Assert.Equal(arrPlain, arrData);

            ScramblingRoutines.TEASet(arrData, 12, 24);
            Assert.NotEqual(arrPlain, arrData);
            ScramblingRoutines.UnTEASet(arrData, 12, 24);
            Assert.Equal(arrPlain, arrData);
        }

        [Fact]
        public void TEAGivesThePublishedVector()
        {
            // Zero key and zero block give 0x41EA3A0A 0x94BAA940, stored little-endian.
            byte[] arrData = new byte[8];

            ScramblingRoutines.TEASet(arrData, 0, 8);

            Assert.Equal(new byte[] { 0x0A, 0x3A, 0xEA, 0x41, 0x40, 0xA9, 0xBA, 0x94 }, arrData);
        }

        [Fact]
        public void CRC32IsTheStandardOneBeforeItsFinalInversion()
        {
            uint nCRC = new CRC32().Calculate(Encoding.ASCII.GetBytes("123456789"));

            // Calculate returns the register before the final inversion, so complementing it gives
            // the standard check value for these digits.
            Assert.Equal(0xCBF43926u, ~nCRC);
        }

        [Fact]
        public void SQLiseStringDoublesQuotes()
        {
            Assert.Equal("O''Brien''s car", SQLFunctions.SQLiseString("O'Brien's car"));
        }
    }
}

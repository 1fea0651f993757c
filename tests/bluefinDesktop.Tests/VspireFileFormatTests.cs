/*
 * Exercises VspireFileFormat round trips. Objects are built with setters, laid out by MakeFile,
 * scrambled from byte 12 onward and parsed back, either through ProcessRawData or through the path
 * constructor reading a temp file. Helpers append extra records in BitConverter byte order for
 * fields that have no setter. They also locate records by label so single bytes can be damaged.
 * LoadDataFromFile is checked for marker detection under each scrambling method. Each kind of
 * damage must raise VSFFException with a fixed message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace bluefinDesktop.Tests
{
    public class VspireFileFormatTests
    {
        /// <summary>
        /// Contains the SELSANIA marker, so every file built from it is typed Selsania.
        /// </summary>
        static readonly byte[] arrFlash = Encoding.ASCII.GetBytes("....SELSANIA....map data 0123456789");

        /// <summary>
        /// The file as MakeFile lays it out, before CreateFile scrambles it.
        /// </summary>
        static byte[] MakePlainFile(VspireFileFormat vsfFile)
        {
            byte[] arrFile = null;
            // MakeFile fills the array passed by reference, so starting from null is enough.
            vsfFile.MakeFile(ref arrFile);
            return arrFile;
        }

        static VspireFileFormat MakeBluefinFile()
        {
            VspireFileFormat vsfFile = new VspireFileFormat();
            vsfFile.SetData(arrFlash);
            // ORs BLUEFIN into the type already present, so this call follows SetData; the round
            // trip expects both BLUEFIN and Selsania.
            vsfFile.SetFileType(vsfFile.GetFileType() | FileTags.BLUEFIN);
            vsfFile.SetAppType(AppType.BLUEFIN);
            vsfFile.SetBluefinSerial("BF001234");
            vsfFile.SetVIN("WVWZZZ1JZXW000001");
            return vsfFile;
        }

        /// <summary>
        /// Scrambles as CreateFile does for the default method, then parses as the program does.
        /// </summary>
        static VspireFileFormat Load(byte[] arrPlainFile)
        {
            ScramblingRoutines.SSet(arrPlainFile, 12, arrPlainFile.Length - 12, 2);
            VspireFileFormat vsfFile = new VspireFileFormat();
            // Bytes 0 to 11 stay plain; they hold the magic number at the start and the version
            // word at byte 8, which the corruption and TEA tests alter directly.
            vsfFile.ProcessRawData(arrPlainFile);
            return vsfFile;
        }

        static int FindLabel(byte[] arrFile, uint nLabel)
        {
            // Labels are matched in BitConverter byte order, the same order AddRecord writes them.
            // The scan starts at 12 to skip the header and stops where a full 4-byte window still
            // fits.
            byte[] arrLabel = BitConverter.GetBytes(nLabel);
            for (int i = 12; i <= arrFile.Length - 4; i++)
            {
                if (arrFile.Skip(i).Take(4).SequenceEqual(arrLabel))
                    return i;
            }
            throw new InvalidOperationException("label not found");
        }

        static void AddRecord(List<byte> listFile, uint nLabel, byte[] arrValue)
        {
            // Each record is a 4-byte label, a 4-byte value length and the value, so a record's
            // value begins 8 bytes after its label.
            listFile.AddRange(BitConverter.GetBytes(nLabel));
            listFile.AddRange(BitConverter.GetBytes((uint)arrValue.Length));
            listFile.AddRange(arrValue);
        }

        [Fact]
        public void CreatedFileReadsBackWithItsFields()
        {
            string strPath = Path.GetTempFileName();
            try
            {
                // CreateFile scrambles the MakeFile layout before writing, and the path
                // constructor reverses it, so this covers the whole disk round trip.
                MakeBluefinFile().CreateFile(strPath);

                VspireFileFormat vsfFile = new VspireFileFormat(strPath);

                Assert.Equal(arrFlash, vsfFile.GetData());
                Assert.Equal("WVWZZZ1JZXW000001", vsfFile.GetVIN());
                Assert.Equal(AppType.BLUEFIN, vsfFile.GetAppType());
                Assert.Equal("BF001234", vsfFile.GetBluefinSerial());
                Assert.Equal(FileTags.BLUEFIN | FileTags.Selsania, vsfFile.GetFileType());
            }
            finally
            {
                File.Delete(strPath);
            }
        }

        [Fact]
        public void EmbeddedFilesReadBackWithTheirFields()
        {
            VspireFileFormat vsfMulti = MakeBluefinFile();
            vsfMulti.SetData(Encoding.ASCII.GetBytes("first map"), 1);
            vsfMulti.SetData(Encoding.ASCII.GetBytes("second map, longer"), 2);
            // Records appended after MakeFile's output are parsed like any others, since the whole
            // body is scrambled afterwards.
            List<byte> listFile = new List<byte>(MakePlainFile(vsfMulti));
            // Title, description, location and database flag have no public setter.
            for (uint i = 1; i <= 2; i++)
            {
                // The embedded index sits in bits 8 to 15 of each label: for i = 2 the title label
                // becomes 0x5B960211.
                AddRecord(listFile, 0x5B960011 | (i << 8), Encoding.ASCII.GetBytes("Map " + i));
                AddRecord(listFile, 0x5B960012 | (i << 8), Encoding.ASCII.GetBytes("Stage " + i));
                // Locations become 0x10000 and 0x20000. The database flag is 0 for index 1 and 1
                // for index 2, matching the checks below.
                AddRecord(listFile, 0x5B960014 | (i << 8), BitConverter.GetBytes(0x10000 * i));
                AddRecord(listFile, 0x5B960015 | (i << 8), BitConverter.GetBytes(i - 1));
            }
            string strPath = Path.GetTempFileName();
            try
            {
                byte[] arrFile = listFile.ToArray();
                // Scrambled with the same method and parameter as Load uses, but written to disk
                // to go through the path constructor.
                ScramblingRoutines.SSet(arrFile, 12, arrFile.Length - 12, 2);
                File.WriteAllBytes(strPath, arrFile);

                VspireFileFormat vsfFile = new VspireFileFormat(strPath);

                Assert.Equal(arrFlash, vsfFile.GetData());
                Assert.Equal("first map", Encoding.ASCII.GetString(vsfFile.GetData(1)));
                Assert.Equal("second map, longer", Encoding.ASCII.GetString(vsfFile.GetData(2)));
                for (uint i = 1; i <= 2; i++)
                {
                    Assert.Equal("Map " + i, vsfFile.GetFileTitle(i));
                    Assert.Equal("Stage " + i, vsfFile.GetFileDescription(i));
                    Assert.Equal(0x10000 * i, vsfFile.GetBluefinLocation(i));
                    Assert.Equal(i == 2, vsfFile.IsDatabaseSection(i));
                }
                // An index with no records yields null rather than an empty entry.
                Assert.Null(vsfFile.GetDataFromIndex(3, false));
            }
            finally
            {
                File.Delete(strPath);
            }
        }

        [Fact]
        public void EmbeddedFileKeepsItsOwnScramblingThroughSaveAndLoad()
        {
            byte[] arrMap = Encoding.ASCII.GetBytes("x EVC.EVC. x");
            // The map is scrambled with SSet parameter 3 before loading, so only undoing that
            // scrambling reveals its EVC marker.
            ScramblingRoutines.SSet(arrMap, 0, arrMap.Length, 3);
            VspireFileFormat vsfMulti = LoadData(arrMap, ScramblingMethod.SSET, 3, MakeBluefinFile(), 1);

            VspireFileFormat vsfFile = Load(MakePlainFile(vsfMulti));

            // The stored bytes stay scrambled with parameter 3 after the container is saved and
            // parsed back.
            Assert.Equal(arrMap, vsfFile.GetData(1));
            // UpdateFieldsFromData recomputes the type from data markers alone. The container
            // drops BLUEFIN and keeps Selsania, while the embedded entry finds EVC, which it can
            // only see by undoing its own parameter-3 scrambling.
            vsfFile.UpdateFieldsFromData();
            vsfFile.GetDataFromIndex(1, false).UpdateFieldsFromData();
            Assert.Equal(FileTags.Selsania, vsfFile.GetFileType());
            Assert.Equal(FileTags.EVC, vsfFile.GetFileType(1));
        }

        [Fact]
        public void EmbeddedFileWithoutDataIsSaved()
        {
            VspireFileFormat vsfMulti = MakeBluefinFile();
            // Only a serial is set at index 1, with no data there.
            vsfMulti.SetBluefinSerial("BF005678", 1);

            VspireFileFormat vsfFile = Load(MakePlainFile(vsfMulti));

            // The entry is still written and read back by its serial, and its data stays null.
            Assert.Equal("BF005678", vsfFile.GetBluefinSerial(1));
            Assert.Null(vsfFile.GetData(1));
        }

        [Fact]
        public void SecondContainerParsesIntoTheSameObject()
        {
            VspireFileFormat vsfFile = Load(MakePlainFile(MakeBluefinFile()));
            VspireFileFormat vsfOther = MakeBluefinFile();
            vsfOther.SetData(Encoding.ASCII.GetBytes("other map"));
            byte[] arrFile = MakePlainFile(vsfOther);
            ScramblingRoutines.SSet(arrFile, 12, arrFile.Length - 12, 2);

            // Parsing a second container into an already loaded object replaces the main data
            // rather than failing or keeping the old map.
            vsfFile.ProcessRawData(arrFile);

            Assert.Equal("other map", Encoding.ASCII.GetString(vsfFile.GetData()));
        }

        [Fact]
        public void TEAFileLoads()
        {
            List<byte> listFile = new List<byte>(MakePlainFile(MakeBluefinFile()));
            // Version word 0x1001, padded to whole TEA blocks after the header.
            listFile[8] = 0x01;
            listFile[9] = 0x10;
            // TEA works on 8-byte blocks; the load must still return the original data and serial
            // despite these trailing zero bytes.
            while ((listFile.Count - 12) % 8 != 0)
                listFile.Add(0);
            byte[] arrFile = listFile.ToArray();
            ScramblingRoutines.TEASet(arrFile, 12, arrFile.Length - 12);

            VspireFileFormat vsfFile = new VspireFileFormat();
            vsfFile.ProcessRawData(arrFile);

            Assert.Equal(arrFlash, vsfFile.GetData());
            Assert.Equal("BF001234", vsfFile.GetBluefinSerial());
        }

        /// <summary>
        /// Loads arrData through a file into vsfFile (a new one when null) at nIndex.
        /// </summary>
        static VspireFileFormat LoadData(byte[] arrData, uint nScramblingMethod, uint nScramblingData,
                                         VspireFileFormat vsfFile = null, uint nIndex = 0)
        {
            string strPath = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(strPath, arrData);
                // A given object is filled at nIndex, so the same helper loads either the main
                // data or an embedded entry.
                vsfFile = vsfFile ?? new VspireFileFormat();
                // LoadDataFromFile reports its outcome as a string; anything but SUCCESS fails the
                // test here.
                Assert.Equal("SUCCESS", vsfFile.LoadDataFromFile(strPath, nScramblingMethod, nScramblingData, nIndex));
                return vsfFile;
            }
            finally
            {
                // Runs even when the assertion fails, so no temp file is left behind.
                File.Delete(strPath);
            }
        }

        [Fact]
        public void LoadDataFromFileFindsEachMarker()
        {
            byte[] arrData = Encoding.ASCII.GetBytes("x SELSANIA x EVC.EVC. x BDM2GO x NOREAD x");
            // All four markers sit in one buffer, and their flags are ORed together.
            ScramblingRoutines.SSet(arrData, 0, arrData.Length, 3);

            VspireFileFormat vsfFile = LoadData(arrData, ScramblingMethod.SSET, 3);

            Assert.Equal(FileTags.Selsania | FileTags.EVC | FileTags.BDM_2_Go | FileTags.No_Read, vsfFile.GetFileType());
            // GetData returns the bytes as they were in the file, still scrambled; only the marker
            // search works on the unscrambled form.
            Assert.Equal(arrData, vsfFile.GetData());
        }

        [Fact]
        public void TEADataIsReadBackForTheMarkerSearch()
        {
            byte[] arrData = Encoding.ASCII.GetBytes("abcdSELSANIAxxxxyyyy1234");
            // 24 bytes is three whole TEA blocks; the scrambling data is passed as 0 for TEA.
            ScramblingRoutines.TEASet(arrData, 0, arrData.Length);

            Assert.Equal(FileTags.Selsania, LoadData(arrData, ScramblingMethod.TEA, 0).GetFileType());
        }

        [Fact]
        public void LoadDataFromAMissingFileLeavesNoData()
        {
            VspireFileFormat vsfFile = new VspireFileFormat();

            // The returned string is not checked; what matters is that no data is set.
            vsfFile.LoadDataFromFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), ScramblingMethod.NONE, 0);

            Assert.Null(vsfFile.GetData());
        }

        [Fact]
        public void MarkerStartingInsideAFailedCandidateIsFound()
        {
            // The first S starts a candidate that fails at the second S. The marker at offset 1
            // must still be found, so the search cannot skip the failed candidate's bytes.
            Assert.Equal(FileTags.Selsania, LoadData(Encoding.ASCII.GetBytes("SSELSANIA"), ScramblingMethod.NONE, 0).GetFileType());
        }

        [Theory]
        [InlineData("magic", "Invalid File, there is no magic number at the start of the file.")]
        [InlineData("version", "Invalid File, version is too high for this application")]
        [InlineData("label", "Corrupt file, unknown label found")]
        [InlineData("length", "Corrupt file, data length incorrect")]
        [InlineData("truncated", "Corrupt file, data length incorrect")]
        [InlineData("crc", "Corrupt file, CRC incorrect")]
        [InlineData("hash", "Corrupt file, hash incorrect")]
        public void CorruptFileIsRefusedWithItsMessage(string strFault, string strMessage)
        {
            byte[] arrFile = MakePlainFile(MakeBluefinFile());
            switch (strFault)
            {
            case "magic":
                // Flipping every bit of byte 0 breaks the magic number.
                arrFile[0] ^= 0xFF;
                break;
            case "version":
                // Putting 2 in the low byte of the version word gives a version the parser refuses
                // as too high.
                arrFile[8] = 2;
                break;
            case "label":
                // Overwrites the first byte of that label, leaving a label the parser does not
                // know.
                arrFile[FindLabel(arrFile, 0x5A960001)] = 0x30;
                break;
            case "length":
                // Adding one to the first value byte of that record produces the length error.
                arrFile[FindLabel(arrFile, 0x5A960009) + 8]++;
                break;
            case "truncated":
                // Keeps that label, its length and two value bytes (4 + 4 + 2), so the declared
                // length runs past the end of the file.
                Array.Resize(ref arrFile, FindLabel(arrFile, 0x5A96000C) + 10);
                break;
            case "crc":
                // Flips one bit in the first value byte of that record, which the parser reports
                // as a CRC mismatch.
                arrFile[FindLabel(arrFile, 0x5A96000A) + 8] ^= 1;
                break;
            case "hash":
                // Flips one bit in the first value byte of that record, which the parser reports
                // as a hash mismatch.
                arrFile[FindLabel(arrFile, 0x5A96000B) + 8] ^= 1;
                break;
            }

            // Damage is applied to the plain layout and then scrambled by Load, as a damaged saved
            // file would be.
            VSFFException ex = Assert.Throws<VSFFException>(() => Load(arrFile));

            // The text is read through GetMessage rather than Exception.Message.
            Assert.Equal(strMessage, ex.GetMessage());
        }

        [Fact]
        public void CorruptFileIsRefusedByTheConstructor()
        {
            byte[] arrFile = MakePlainFile(MakeBluefinFile());
            // The CRC record is damaged before scrambling, as in Load.
            arrFile[FindLabel(arrFile, 0x5A96000A) + 8] ^= 1;
            ScramblingRoutines.SSet(arrFile, 12, arrFile.Length - 12, 2);
            string strPath = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(strPath, arrFile);

                // The path constructor reports the parse failure as an IOException with the same
                // message text.
                IOException ex = Assert.Throws<IOException>(() => new VspireFileFormat(strPath));

                Assert.Equal("Corrupt file, CRC incorrect", ex.Message);
            }
            finally
            {
                File.Delete(strPath);
            }
        }
    }
}

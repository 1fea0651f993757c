/*
 * Reads and writes a tagged binary container that holds one data block, a set of vehicle, customer
 * and device fields, and any number of embedded sub-files keyed by a one-byte index. Loading runs
 * through LoadFile or ProcessRawData, which check the 8-byte magic, unscramble everything after
 * byte 12 in place by the header's method, check the version, and then walk little-endian label,
 * length and payload records into fields. CRC32 and SHA-1 of the stored data block are
 * cross-checked by whichever of the checksum, hash or data records arrives last. Saving runs
 * through MakeFile, which serializes this object and then each embedded file under index-tagged
 * labels, and CreateFile, which scrambles the body and writes it to disk. The data block is kept
 * in its stored, scrambled form with a plain copy alongside, and index-taking accessors reach
 * embedded files through GetDataFromIndex, which creates any that are missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace bluefinDesktop
{
    /// <summary>
    /// Each instance is either the top-level file, with m_nInternalIndex 0, or an embedded file
    /// held in a parent's m_arrAdditionalFiles. The same parse and write code serves both and
    /// switches between label sets on that index.
    /// </summary>
    class VspireFileFormat
    {
        // Internal
        private uint m_nInternalIndex = 0;

        // File Data
        private byte[] m_arrDataArea = null;

        // File Contents //
        //
        private uint m_nFileType = 0;

        // Bitwise OR the following numbers to obtain m_nFileType
        //
        // 0x0001 - File Contains string "SELSANIA" - Selsania
        // 0x0002 - File Contains string "EVC.EVC."   - Uprev
        // 0x0004 - File Contains string "BDM2GO"     - BDM
        // 0x0008 - File Contains string "NOREAD"     - Protected
        ////////////////

        private uint m_nVKeyType = UInt32.MaxValue;
        /// <summary>
        /// Customer type and number, like m_nVKeyType, are passed through as read and written;
        /// UInt32.MaxValue is the value they hold until something sets them.
        /// </summary>
        private uint m_nCustomerType = UInt32.MaxValue;
        private uint m_nCustomerNumber = UInt32.MaxValue;

        // Vehicle Identifier //
        //
        private String m_strManufacturer = "";
        private String m_strModel = "";
        private String m_strECUType = "";
        private String m_strVIN = "";
        /////////////////////// 

        private String m_strDateCreated = "";

        /// <summary>
        /// UInt32.MaxValue means no data block. ProcessRawData then takes the size from the first
        /// DATA_LENGTH or DATA record it meets and requires later ones to match, and MakeFile
        /// leaves out the length, checksum, hash and data records.
        /// </summary>
        private uint m_nDataSize = UInt32.MaxValue;
        /// <summary>
        /// Null until a hash is read or computed; while it is null, a DATA record is not
        /// hash-checked on load.
        /// </summary>
        private byte[] m_arrDataHash = null;
        /// <summary>
        /// CRC32 of the stored data block. UInt32.MaxValue means none has been read yet, so a DATA
        /// record skips the CRC check until a DATA_CHECKSUM record arrives, and that record then
        /// checks any data already read.
        /// </summary>
        private uint m_nCRCChecksum = UInt32.MaxValue;
        /// <summary>
        /// Running byte sum during MakeFile. It is reset to zero there and grows by every byte
        /// passed through the byte-array WriteToDestination overload, which the number and label
        /// overloads also use; string bytes are not added.
        /// </summary>
        private uint m_nFileChecksum = UInt32.MaxValue;

        /// <summary>
        /// Method for the data area: 1 uses SSet/SunSet keyed by m_nScramblingData, 2 uses TEASet/UnTEASet,
        /// and any other value leaves the bytes as they are. On load it is first set from the
        /// header flag, then replaced by a DATA_SCRAMBLED record.
        /// </summary>
        private uint m_nScramblingMethod = ScramblingMethod.NONE;
        /// <summary>
        /// Key passed to SSet and SunSet for the data block; the TEA routines take no key. It comes
        /// from a DATA_SCRAMBLED record or from LoadDataFromFile.
        /// </summary>
        private uint m_nScramblingData = 0;
        /// <summary>
        /// How CreateFile scrambles everything after the 12-byte header. SSET uses SSet with key 2;
        /// TEA uses TEASet and makes MakeFile pad the body and flag the version word. ResetData
        /// sets this to SSET, and loading does not take it from the header.
        /// </summary>
        private uint m_nScrambleFileMethod = ScramblingMethod.SSET;

        private uint m_nAppType = 0;
        /// <summary>
        /// IsDatabaseSection reports true only when this is exactly 1.
        /// </summary>
        private uint m_nDatabaseSection = 0x00;
        private bool m_bBluefinChecksumsPresent = false;
        private String m_strTitle = "";
        private String m_strDescription = "";
        private String m_strBluefinSerial = "";
        private uint m_nBluefinLocation = 0;
        /// <summary>
        /// Plain copy of the data block, derived from m_arrDataArea by InitialiseUnscrambledData.
        /// UpdateFieldsFromData searches this copy for the file-type tags.
        /// </summary>
        private byte[] m_arrUnscrambledDataArea = null;
        /// <summary>
        /// Loading keeps at most the first 32 bytes of a BLUEFIN_CHECKSUMS record; ResetData
        /// refills this array with 32 zeros.
        /// </summary>
        private byte[] m_arrBluefinChecksums = new byte[32];
        // Extended
        private String m_strECUID = "";
        /// <summary>
        /// Loading keeps at most 64 bytes of a SECURITY_RESPONSE record and 8 bytes of a
        /// SECURITY_SEED record. ResetData and InitData do not touch either array, so a reused
        /// instance keeps the earlier values when a new image lacks those records.
        /// </summary>
        private byte[] m_arrSecurityResponse = new byte[64]; 
        private byte[] m_arrSecuritySeed = new byte[8];      

        /// <summary>
        /// Embedded files, in the order GetDataFromIndex created them. MakeFile appends them in
        /// this order after this object's own records.
        /// </summary>
        private List<VspireFileFormat> m_arrAdditionalFiles = new List<VspireFileFormat>();

        /// <summary>
        /// Record labels as stored. The top 16 bits are 0x5A96 for the top-level file and 0x5B96
        /// for an embedded one, and the low byte names the field. Bits 8 to 15 are zero here but
        /// carry the embedded index on disk. No low byte is zero, because a zero low byte ends
        /// parsing. Example: ADD_DATA for index 3 is stored as 0x5B96030C.
        /// </summary>
        private enum LABELS
        {
            // Data
            FILE_TYPE = 0x5A960001,
            VKEY_REQUIRED = 0x5A960002,
            CUSTOMER_TYPE = 0x5A960003,
            CUSTOMER_NUMBER = 0x5A960004,
            VEHICLE_MANUFACTURER = 0x5A960005,
            VEHICLE_MODEL = 0x5A960006,
            ECU_MODEL = 0x5A960007,
            DATE_CREATED = 0x5A960008,
            DATA_LENGTH = 0x5A960009,
            DATA_CHECKSUM = 0x5A96000A,
            DATA_HASH = 0x5A96000B,
            DATA = 0x5A96000C,
            FILE_CHECKSUM = 0x5A96000D,
            VEHICLE_VIN = 0x5A96000E,
            DATA_SCRAMBLED = 0x5A96000F,
            APP_TYPE = 0x5A960010,
            FILE_NAME = 0x5A960011,
            FILE_DESCRIPTION = 0x5A960012,
            BLUEFIN_SERIAL = 0x5A960013,
            BLUEFIN_LOCATION = 0x5A960014,
            BLUEFIN_DATABASE_SECTION = 0x5A960015,
            BLUEFIN_CHECKSUMS = 0x5A960016,
            // Extended
            ECU_ID = 0x5A960017,
            SECURITY_SEED = 0x5A960018,
            SECURITY_RESPONSE = 0x5A960019,
            ////////////////////
            ADD_FILE_TYPE = 0x5B960001,
            ADD_VKEY_REQUIRED = 0x5B960002,
            ADD_CUSTOMER_TYPE = 0x5B960003,
            ADD_CUSTOMER_NUMBER = 0x5B960004,
            ADD_VEHICLE_MANUFACTURER = 0x5B960005,
            ADD_VEHICLE_MODEL = 0x5B960006,
            ADD_ECU_MODEL = 0x5B960007,
            ADD_DATE_CREATED = 0x5B960008,
            ADD_DATA_LENGTH = 0x5B960009,
            ADD_DATA_CHECKSUM = 0x5B96000A,
            ADD_DATA_HASH = 0x5B96000B,
            ADD_DATA = 0x5B96000C,
            ADD_FILE_CHECKSUM = 0x5B96000D,
            ADD_VEHICLE_VIN = 0x5B96000E,
            ADD_DATA_SCRAMBLED = 0x5B96000F,
            ADD_APP_TYPE = 0x5B960010,
            ADD_FILE_NAME = 0x5B960011,
            ADD_FILE_DESCRIPTION = 0x5B960012,
            ADD_BLUEFIN_SERIAL = 0x5B960013,
            ADD_BLUEFIN_LOCATION = 0x5B960014,
            ADD_BLUEFIN_DATABASE_SECTION = 0x5B960015,
            ADD_BLUEFIN_CHECKSUMS = 0x5B960016,
            // Extended
            ADD_ECU_ID = 0x5B960017,
            ADD_SECURITY_SEED = 0x5B960018,
            ADD_SECURITY_RESPONSE = 0x5B960019,
            ////////////////////
        }

        /// <summary>
        /// Starts empty, with no data, every sentinel value in place and no embedded files.
        /// </summary>
        public VspireFileFormat()
        {
            InitData();
        }

        /// <summary>
        /// Throws an IOException holding LoadFile's message when the file cannot be read or is
        /// refused.
        /// </summary>
        public VspireFileFormat(String strFilepath)
        {
            InitData();
            String strError = LoadFile(strFilepath);
            // LoadFile returns SUCCESS for a path that does not exist, so that case does not throw
            // and the object stays in its reset state.
            if (strError != "SUCCESS")
            {
                throw new IOException(strError);
            }
        }

        /// <summary>
        /// Clears the fields and, through ResetData, every embedded file and the list holding them.
        /// </summary>
        ~VspireFileFormat()
        {
            ResetData();
        }

        /// <summary>
        /// Drops the three data arrays that ResetData leaves alone, then resets the other fields.
        /// </summary>
        private void InitData()
        {
            m_arrDataArea = null;
            m_arrDataHash = null;
            m_arrUnscrambledDataArea = null;

            ResetData();
        }

        /// <summary>
        /// Returns SUCCESS or an error text. It reads the whole file into memory and then parses
        /// it. A VSFFException from parsing yields its GetMessage text and an IOException yields
        /// its Message. Other exceptions, such as UnauthorizedAccessException, are not caught and
        /// reach the caller. A missing path skips everything and still returns SUCCESS.
        /// </summary>
        private String LoadFile(String strFilepath)
        {
            String strError = "SUCCESS";
            try
            {
                // Open binary file and read into array
                byte[] arrFileData = null;

                if (File.Exists(strFilepath))
                {
                    using (FileStream fsSource = File.OpenRead(strFilepath))
                    {

                        arrFileData = new byte[fsSource.Length];
                        Int32 nBytesToRead = (int)fsSource.Length;
                        Int32 nOffset = 0;

                        // Read may return fewer bytes than asked, so the loop continues from the
                        // new offset. A zero return stops it early and leaves the rest of the
                        // array as zeros.
                        while (nBytesToRead > 0)
                        {
                            int read = fsSource.Read(arrFileData, nOffset, nBytesToRead);

                            if (read == 0)
                            {
                                break;
                            }

                            nOffset += read;

                            nBytesToRead -= read;
                        }
                    }
                    // ProcessRawData unscrambles this array in place; the array is local, so
                    // nothing else sees that change.
                    ProcessRawData(arrFileData);
                }
            }
            catch (VSFFException ex)
            {
                strError = ex.GetMessage();
            }
            catch (System.IO.IOException ex)
            {
                strError = ex.Message;
            }

            return strError;
        }

        /// <summary>
        /// Returns every field except the data, hash and plain-data arrays and the security seed
        /// and response to its empty value. UInt32.MaxValue is the unset mark wherever
        /// ProcessRawData and MakeFile test for it. Embedded files are reset recursively before the
        /// list is emptied.
        /// </summary>
        private void ResetData()
        {
            // File Type
            m_nFileType = 0x0000;

            // Vehicle Info
            m_nVKeyType = UInt32.MaxValue;
            m_nCustomerType = UInt32.MaxValue;
            m_nCustomerNumber = UInt32.MaxValue;
            m_strManufacturer = "";
            m_strModel = "";
            m_strECUType = "";
            m_strVIN = "";

            m_strDateCreated = "";
            
            m_nDataSize = UInt32.MaxValue;
            m_nCRCChecksum = UInt32.MaxValue;
            m_nFileChecksum = UInt32.MaxValue;

            // Data Encryption
            m_nScramblingMethod = ScramblingMethod.NONE;
            m_nScramblingData = 0;
            m_nScrambleFileMethod = ScramblingMethod.SSET;

            m_nAppType = 0;
            m_nDatabaseSection = 0x00; 
            m_bBluefinChecksumsPresent = false;
            m_strTitle = "";
            m_strDescription = "";
            m_strBluefinSerial = "";
            m_nBluefinLocation = 0;
            // Refills the array with 32 zero bytes, replacing any shorter array a load may have
            // left.
            m_arrBluefinChecksums = Enumerable.Repeat((byte)0, 32).ToArray();
            m_strECUID = "";

            for (int i = 0; i < m_arrAdditionalFiles.Count; i++)
            {
                m_arrAdditionalFiles[i].ResetData();
            }
            m_arrAdditionalFiles.RemoveRange(0, m_arrAdditionalFiles.Count);
        }

        /// <summary>
        /// Throws CORRUPT_FILE_DATA_LENGTH unless nLength bytes starting at nIndex lie inside the
        /// array. The sum is computed in long, so a large length read from the file cannot wrap.
        /// Negative lengths, which a record length read as int can be, are refused. Example: with
        /// 100 bytes, index 96 and length 8 fails, since 104 &gt; 100.
        /// </summary>
        private static void EnsureAvailable(byte[] arrFileData, int nIndex, long nLength)
        {
            if (nLength < 0 || nIndex < 0 || nIndex + nLength > arrFileData.Length)
            {
                throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_DATA_LENGTH);
            }
        }

        /// <summary>
        /// Reads four bytes little-endian and advances nIndex past them. Example: 0C 00 96 5A gives
        /// 0x5A96000C. The result is a signed int, so callers cast to uint where the full range
        /// matters.
        /// </summary>
        private int GetIntFromArray(byte[] arrFileData, ref int nIndex)
        {
            EnsureAvailable(arrFileData, nIndex, 4);

            int nReturn = 0;

            nReturn |= (int)((arrFileData[nIndex + 3] << 24) & 0xFF000000);
            nReturn |= (int)((arrFileData[nIndex + 2] << 16) & 0x00FF0000);
            nReturn |= (int)((arrFileData[nIndex + 1] << 8) & 0x0000FF00);
            nReturn |= (int)((arrFileData[nIndex + 0]) & 0x000000FF);

            nIndex = nIndex + 4;

            return nReturn;
        }

        /// <summary>
        /// Reads two bytes little-endian as a signed short and advances nIndex by 2; for example,
        /// 01 10 gives 0x1001.
        /// </summary>
        private short GetWordFromArray(byte[] arrFileData, ref int nIndex)
        {
            EnsureAvailable(arrFileData, nIndex, 2);

            short nReturn = 0;

            nReturn |= (short)((arrFileData[nIndex + 1] << 8) & 0xFF00);
            nReturn |= (short)((arrFileData[nIndex + 0]) & 0x00FF);

            nIndex = nIndex + 2;

            return nReturn;
        }

        /// <summary>
        /// Applies the same magic and version rule as ProcessRawData but returns false instead of
        /// throwing. It needs no unscrambling, because both magic words and both version words sit
        /// in the plain 12-byte header.
        /// </summary>
        private bool CheckValidFormat(byte[] arrFileData)
        {
            // Verify Magic Numbers
            int nIndex = 0;
            uint nMagicKey1 = (uint)GetIntFromArray(arrFileData, ref nIndex);
            uint nMagicKey2 = (uint)GetIntFromArray(arrFileData, ref nIndex);

            if (nMagicKey1 != VSF_Definitions.MagicNumberHi || nMagicKey2 != VSF_Definitions.MagicNumberLo)
            {
                // Wrong key signiture
                return false;
            }

            // Verify Version
            short nVersionFF = GetWordFromArray(arrFileData, ref nIndex);
            short nVersionD = GetWordFromArray(arrFileData, ref nIndex);

            // Bits 12 to 15 of the major word carry flags (0x1000 marks a TEA body), so they are
            // masked off before comparing. A lower major passes whatever the minor is. An equal
            // major passes only if the minor is not above VersionMinor, and a higher major fails.
            nVersionFF = (short)(nVersionFF & 0xFFF);
            if (nVersionFF == VSF_Definitions.VersionMajor)
            {
                if (nVersionD > VSF_Definitions.VersionMinor)
                {
                    return false;
                }
            }
            else if (nVersionFF > VSF_Definitions.VersionMajor)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces this object's contents with those parsed from a whole file image. The caller's
        /// array is changed: everything after byte 12 is unscrambled in place before the version
        /// check, so it is altered even when parsing then fails. Errors throw VSFFException:
        /// NO_MAGIC_NUMBER, WRONG_VERSION, or a CORRUPT_FILE_* code for bad lengths, CRC or hash
        /// mismatches and unknown labels. Fields read before the failing record stay set.
        /// </summary>
        public void ProcessRawData(byte[] arrFileData)
        {
            // Clears earlier fields and embedded files first, so the records in this image are
            // what fills the object.
            InitData();

            // Verify Magic Numbers
            int nIndex = 0;
            uint nMagicKey1 = (uint)GetIntFromArray(arrFileData, ref nIndex);
            uint nMagicKey2 = (uint)GetIntFromArray(arrFileData, ref nIndex);

            if (nMagicKey1 != VSF_Definitions.MagicNumberHi || nMagicKey2 != VSF_Definitions.MagicNumberLo)
            {
                // Wrong key signiture
                throw new VSFFException(VSFFException.FF_ERRORS.NO_MAGIC_NUMBER);
            }

            // Verify Version
            short nVersionFF = GetWordFromArray(arrFileData, ref nIndex);
            short nVersionD = GetWordFromArray(arrFileData, ref nIndex);

            // The method chosen here also becomes the starting value of m_nScramblingMethod for
            // the data block. That value is used if a DATA record comes before any DATA_SCRAMBLED
            // record, and m_nScramblingData is still 0 at that point.
            if ((nVersionFF & 0x1000) == 0x1000)  // Top bit denotes different scrambling method
            {
                m_nScramblingMethod = ScramblingMethod.TEA;
                ScramblingRoutines.UnTEASet(arrFileData, 12, arrFileData.Length - 12);
            }
            else
            {
                m_nScramblingMethod = ScramblingMethod.SSET;
                // Key 2 is the fixed body key that CreateFile also uses. It is separate from
                // m_nScramblingData, which applies only to the data block.
                ScramblingRoutines.SunSet(arrFileData, 12, arrFileData.Length - 12, 2);
            }

            nVersionFF = (short)(nVersionFF & 0xFFF);
            // Same version rule as CheckValidFormat, applied after the flag bit has been read.
            if (nVersionFF == VSF_Definitions.VersionMajor)
            {
                if (nVersionD > VSF_Definitions.VersionMinor)
                {
                    // Version mismatch
                    throw new VSFFException(VSFFException.FF_ERRORS.WRONG_VERSION);
                }
            }
            else if (nVersionFF > VSF_Definitions.VersionMajor)
            {
                // Version mismatch
                throw new VSFFException(VSFFException.FF_ERRORS.WRONG_VERSION);
            }

            // nTemp holds each record's declared length. It sets how many bytes a string or
            // byte-block record takes. Records holding 4-byte values, the 8-byte DATA_SCRAMBLED
            // pair and the 20-byte hash read their fixed size and ignore it.
            int nTemp = 4;
            VspireFileFormat vsfTemp = null;
            int nLabel = 0;
            UInt32 uiInternalIndex = 0;

            // Stops when fewer than five bytes remain or a label's low byte is zero, which is how
            // the zero padding MakeFile adds for TEA reads back. The label is read only when the
            // length test passes.
            while ((nIndex < arrFileData.Length - 4) && (((nLabel = GetIntFromArray(arrFileData, ref nIndex)) & 0xFF) != 0))
            {
                // Bits 8 to 15 select the embedded file for ADD_ labels, and the switch masks them
                // off so each label maps to one enum value. Example: 0x5B96030C gives index 3 and
                // the ADD_DATA case. An ADD_ label with index 0 makes GetDataFromIndex return this
                // object, so it fills the top-level fields.
                uiInternalIndex = (UInt32)((nLabel >> 8) & 0xFF);

                switch ((LABELS)(nLabel & 0xFFFF00FF))
                {
                    case LABELS.CUSTOMER_NUMBER:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        m_nCustomerNumber = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        break;
                    case LABELS.CUSTOMER_TYPE:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        m_nCustomerType = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        break;
                    case LABELS.DATA:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        // The size comes from an earlier DATA_LENGTH record if there was one and
                        // must match it; otherwise this record's length sets it.
                        if (m_nDataSize != UInt32.MaxValue)
                        {
                            if (nTemp != m_nDataSize)
                            {
                                throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_DATA_LENGTH);
                            }
                        }
                        else
                        {
                            m_nDataSize = (uint)nTemp;
                        }

                        // After the test above, m_nDataSize equals this record's length, so the
                        // bounds check covers exactly the bytes copied next.
                        EnsureAvailable(arrFileData, nIndex, m_nDataSize);
                        m_arrDataArea = new byte[m_nDataSize];
                        for (int i = 0; i < m_nDataSize; i++)
                        {
                            m_arrDataArea[i] = arrFileData[nIndex++];
                        }

                        // Builds the plain copy with whatever scrambling method is current. A
                        // later DATA_SCRAMBLED record rebuilds it.
                        InitialiseUnscrambledData(m_arrDataArea);

                        // Checks the stored bytes against a checksum or hash that arrived earlier.
                        // One that arrives later is checked in its own case against this data.
                        if (m_nCRCChecksum != UInt32.MaxValue)
                        {
                            CRC32 crcCalculator = new CRC32();
                            uint nCalculatedChecksum = crcCalculator.Calculate(m_arrDataArea);

                            if (m_nCRCChecksum != nCalculatedChecksum)
                            {
                                throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_INCORRECT_CRC);
                            }
                        }
                        if (m_arrDataHash != null)
                        {
                            SHA1 sha1Calculator = new SHA1CryptoServiceProvider();
                            byte[] arrCalculatedHash = sha1Calculator.ComputeHash(m_arrDataArea);

                            if (!m_arrDataHash.SequenceEqual(arrCalculatedHash))
                            {
                                throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_INCORRECT_HASH);
                            }
                        }
                        break;
                    case LABELS.DATA_CHECKSUM:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        m_nCRCChecksum = (uint)GetIntFromArray(arrFileData, ref nIndex);

                        // The CRC is compared now only if the data block has already been read;
                        // otherwise the DATA case compares it when the data arrives.
                        if (m_arrDataArea != null)
                        {
                            if (m_nDataSize != UInt32.MaxValue)
                            {
                                CRC32 crcCalculator = new CRC32();
                                uint nCalculatedChecksum = crcCalculator.Calculate(m_arrDataArea);

                                if (m_nCRCChecksum != nCalculatedChecksum)
                                {
                                    throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_INCORRECT_CRC);
                                }
                            }
                        }
                        break;
                    case LABELS.DATA_HASH:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);

                        // The hash is taken as the next 20 bytes, the size of a SHA-1 digest,
                        // whatever the record's length field says.
                        EnsureAvailable(arrFileData, nIndex, 20);
                        m_arrDataHash = new byte[20];
                        for (int i = 0; i < 20; i++)
                        {
                            m_arrDataHash[i] = arrFileData[nIndex++];
                        }

                        if (m_arrDataArea != null)
                        {
                            if (m_nDataSize != UInt32.MaxValue)
                            {
                                SHA1 sha1Calculator = new SHA1CryptoServiceProvider();
                                byte[] arrCalculatedHash = sha1Calculator.ComputeHash(m_arrDataArea);

                                if (!m_arrDataHash.SequenceEqual(arrCalculatedHash))
                                {
                                    throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_INCORRECT_HASH);
                                }
                            }
                        }
                        break;
                    case LABELS.DATA_LENGTH:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        uint nDataLength = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        // The first of DATA_LENGTH or DATA fixes the size, and any later
                        // disagreement is treated as corruption. Example: DATA_LENGTH 512 followed
                        // by a DATA record declaring 500 throws CORRUPT_FILE_DATA_LENGTH.
                        if (m_nDataSize == UInt32.MaxValue)
                        {
                            m_nDataSize = nDataLength;
                        }
                        else if (m_nDataSize != nDataLength)
                        {
                            throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_DATA_LENGTH);
                        }
                        break;
                    case LABELS.DATE_CREATED:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        // Strings are decoded as ASCII, so bytes above 127 come back as '?'.
                        m_strDateCreated = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        break;
                    case LABELS.ECU_MODEL:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        m_strECUType = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        break;
                    case LABELS.FILE_CHECKSUM:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        // The stored file checksum is kept as read; this loop does not compare it
                        // with the bytes.
                        m_nFileChecksum = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        break;
                    case LABELS.FILE_TYPE:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        // Taken as stored. UpdateFieldsFromData does not run on load, so the type
                        // is not recomputed from the data.
                        m_nFileType = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        break;                    
                    case LABELS.VEHICLE_MANUFACTURER:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        m_strManufacturer = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        break;
                    case LABELS.VEHICLE_MODEL:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        m_strModel = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        break;
                    case LABELS.VEHICLE_VIN:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        m_strVIN = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        break;
                    case LABELS.VKEY_REQUIRED:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        m_nVKeyType = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        break;
                    // Replaces the header-derived method and sets the key. If the data block was
                    // read first, its plain copy is rebuilt with the new values. A method value
                    // other than SSET or TEA leaves the plain copy equal to the stored bytes.
                    case LABELS.DATA_SCRAMBLED:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        m_nScramblingMethod = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        m_nScramblingData = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        if (m_arrDataArea != null)
                        {
                            if (m_nDataSize > 0)
                            {
                                InitialiseUnscrambledData(m_arrDataArea);
                            }
                        }
                        break;
                    case LABELS.APP_TYPE:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        m_nAppType = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        break;
                    case LABELS.FILE_NAME:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        // Title and description go to m_strTitle and m_strDescription, which
                        // GetFileTitle and GetFileDescription return.
                        m_strTitle = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        break;
                    case LABELS.FILE_DESCRIPTION:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        m_strDescription = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;             
                        break;
                    case LABELS.BLUEFIN_SERIAL:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        m_strBluefinSerial = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        break;
                    case LABELS.BLUEFIN_LOCATION:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        m_nBluefinLocation = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        break;
                    case LABELS.BLUEFIN_DATABASE_SECTION:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        m_nDatabaseSection = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        break;
                    case LABELS.BLUEFIN_CHECKSUMS:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        // Keeps at most 32 bytes but skips the whole declared length, so a longer
                        // record does not misalign the next label. Example: a length of 40 stores
                        // 32 bytes and advances nIndex by 40.
                        int nChecksumLength = (nTemp > 32) ? 32 : nTemp;
                        m_arrBluefinChecksums = new byte[nChecksumLength];
                        for (int i = 0; i < nChecksumLength; i++)
                        {
                            m_arrBluefinChecksums[i] = arrFileData[nIndex + i];
                        }
                        nIndex += nTemp;
                        break;
                    // Extended
                    case LABELS.ECU_ID:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);                      
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        m_strECUID = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        break;
                    case LABELS.SECURITY_RESPONSE:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        // Same pattern as BLUEFIN_CHECKSUMS, with a cap of 64 bytes.
                        int nResponseLength = (nTemp > 64) ? 64 : nTemp;
                        m_arrSecurityResponse = new byte[nResponseLength];
                        for (int i=0; i<nResponseLength; i++)
                        {
                            m_arrSecurityResponse[i] = arrFileData[nIndex + i];
                        }
                        nIndex += nTemp;
                        break;
                    case LABELS.SECURITY_SEED:
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        // Same pattern, with a cap of 8 bytes.
                        int nSeedLength = (nTemp > 8) ? 8 : nTemp;
                        m_arrSecuritySeed = new byte[nSeedLength];
                        for (int i = 0; i < nSeedLength; i++)
                        {
                            m_arrSecuritySeed[i] = arrFileData[nIndex + i];
                        }
                        nIndex += nTemp;
                        break;
                    ///////////////////////
                    case LABELS.ADD_DATA_SCRAMBLED:
                        // Each ADD_ case first finds or creates the embedded file for the label's
                        // index, so the first record for a new index creates it, whatever field
                        // that record holds. Values then go into that object, not this one.
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        vsfTemp.m_nScramblingMethod = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        vsfTemp.m_nScramblingData = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        if (vsfTemp.GetData() != null)
                        {
                            if (vsfTemp.GetDataSize() > 0)
                            {
                                vsfTemp.InitialiseUnscrambledData(vsfTemp.GetData());
                            }
                        }
                        break;
                    case LABELS.ADD_DATA_LENGTH:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        uint nTempDataLength = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        // Same size-agreement rule as DATA_LENGTH, applied to the embedded file.
                        if (vsfTemp.GetDataSize() == UInt32.MaxValue)
                        {
                            vsfTemp.SetDataSize(nTempDataLength);
                        }
                        else if (vsfTemp.GetDataSize() != nTempDataLength)
                        {
                            throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_DATA_LENGTH);
                        }
                        break;
                    case LABELS.ADD_DATA_CHECKSUM:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        uint nTempChecksum = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        // Stored before the comparison, so a data record for this index that
                        // arrives later is checked against it.
                        vsfTemp.SetCRCChecksum(nTempChecksum);
                        if (vsfTemp.GetData() != null)
                        {
                            if (vsfTemp.GetDataSize() > 0)
                            {
                                CRC32 crcCalculator = new CRC32();
                                uint nCalculatedChecksum = crcCalculator.Calculate(vsfTemp.GetData());

                                if (vsfTemp.GetCRCChecksum() != nCalculatedChecksum)
                                {
                                    throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_INCORRECT_CRC);
                                }
                            }
                        }
                        break;
                    case LABELS.ADD_DATA_HASH:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);

                        EnsureAvailable(arrFileData, nIndex, 20);
                        byte[] arrDataHash = new byte[20];
                        for (int i = 0; i < 20; i++)
                        {
                            arrDataHash[i] = arrFileData[nIndex++];
                        }
                        // SetDataHash copies the array again into the embedded file.
                        vsfTemp.SetDataHash(arrDataHash);

                        if (vsfTemp.GetData() != null)
                        {
                            if (vsfTemp.GetDataSize() > 0)
                            {
                                SHA1 sha1Calculator = new SHA1CryptoServiceProvider();
                                byte[] arrCalculatedHash = sha1Calculator.ComputeHash(vsfTemp.GetData());

                                if (!vsfTemp.GetDataHash().SequenceEqual(arrCalculatedHash))
                                {
                                    throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_INCORRECT_HASH);
                                }
                            }
                        }
                        break;
                    case LABELS.ADD_DATA:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        if (vsfTemp.GetDataSize() != UInt32.MaxValue)
                        {
                            if (nTemp != vsfTemp.GetDataSize())
                            {
                                throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_DATA_LENGTH);
                            }
                        }
                        else
                        {
                            vsfTemp.SetDataSize((uint)nTemp);
                        }

                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        byte[] arrDataArea = new byte[nTemp];
                        for (int i = 0; i < nTemp; i++)
                        {
                            arrDataArea[i] = arrFileData[nIndex++];
                        }
                        // Stored bytes, kept as they are like the main DATA record; SetData would
                        // scramble them again with the method just read.
                        vsfTemp.m_arrDataArea = arrDataArea;

                        // Uses the embedded file's own method and key. These were set by an
                        // earlier ADD_DATA_SCRAMBLED record for the same index, or are still NONE
                        // if none came, in which case the plain copy equals the stored bytes.
                        vsfTemp.InitialiseUnscrambledData(vsfTemp.GetData());

                        if (vsfTemp.GetCRCChecksum() != UInt32.MaxValue)
                        {
                            CRC32 crcCalculator = new CRC32();
                            uint nCalculatedChecksum = crcCalculator.Calculate(vsfTemp.GetData());

                            if (vsfTemp.GetCRCChecksum() != nCalculatedChecksum)
                            {
                                throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_INCORRECT_CRC);
                            }
                        }
                        if (vsfTemp.GetDataHash() != null)
                        {
                            SHA1 sha1Calculator = new SHA1CryptoServiceProvider();
                            byte[] arrCalculatedHash = sha1Calculator.ComputeHash(vsfTemp.GetData());

                            if (!vsfTemp.GetDataHash().SequenceEqual(arrCalculatedHash))
                            {
                                throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_INCORRECT_HASH);
                            }
                        }
                        break;
                    case LABELS.ADD_FILE_NAME:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);

                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        String strTempTitle = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        vsfTemp.SetFileTitle(strTempTitle);
                        break;
                    case LABELS.ADD_FILE_DESCRIPTION:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        String strTempDescription = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        // The 0 refers to the embedded object's own field, not to this object's.
                        vsfTemp.SetFileDescription(strTempDescription, 0);
                        break;
                    case LABELS.ADD_BLUEFIN_SERIAL:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        String strTempBluefinSerial = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        vsfTemp.SetBluefinSerial(strTempBluefinSerial);
                        break;
                    case LABELS.ADD_BLUEFIN_LOCATION:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        uint nTempBluefinLocation = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        vsfTemp.SetBluefinLocation(nTempBluefinLocation);
                        break;
                    case LABELS.ADD_BLUEFIN_DATABASE_SECTION:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        uint nTempDatabaseSection = (uint)GetIntFromArray(arrFileData, ref nIndex);
                        vsfTemp.SetDatabaseSection(nTempDatabaseSection);
                        break;
                    case LABELS.ADD_BLUEFIN_CHECKSUMS:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        // Same 32-byte cap and full skip as BLUEFIN_CHECKSUMS.
                        int nTempChecksumLength = (nTemp > 32) ? 32 : nTemp;
                        byte[] arrTempChecksum = new byte[nTempChecksumLength];
                        for (int i = 0; i < nTempChecksumLength; i++)
                        {
                            arrTempChecksum[i] = arrFileData[nIndex + i];
                        }
                        vsfTemp.SetBluefinChecksums(arrTempChecksum);
                        nIndex += nTemp;
                        break;
                    case LABELS.ADD_ECU_ID:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        String strTempECUID = Encoding.ASCII.GetString(arrFileData, nIndex, nTemp);
                        nIndex += nTemp;
                        vsfTemp.SetECUID(strTempECUID);
                        break;
                    case LABELS.ADD_SECURITY_RESPONSE:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        int nTempResponseLength = (nTemp > 64) ? 64 : nTemp;
                        byte[] arrTempResponse = new byte[nTempResponseLength];
                        for (int i = 0; i < nTempResponseLength; i++)
                        {
                            arrTempResponse[i] = arrFileData[nIndex + i];
                        }
                        nIndex += nTemp;
                        vsfTemp.SetSecurityResponse(arrTempResponse);
                        break;
                    case LABELS.ADD_SECURITY_SEED:
                        vsfTemp = GetDataFromIndex(uiInternalIndex, true);
                        nTemp = GetIntFromArray(arrFileData, ref nIndex);
                        EnsureAvailable(arrFileData, nIndex, nTemp);
                        int nTempSeedLength = (nTemp > 8) ? 8 : nTemp;
                        byte[] arrTempSeed = new byte[nTempSeedLength];
                        for (int i = 0; i < nTempSeedLength; i++)
                        {
                            arrTempSeed[i] = arrFileData[nIndex + i];
                        }
                        nIndex += nTemp;
                        vsfTemp.SetSecuritySeed(arrTempSeed);
                        break;
                    default:
                        // Any label that masks to no known value aborts the load, including one
                        // with a known low byte under an unknown prefix.
                        throw new VSFFException(VSFFException.FF_ERRORS.CORRUPT_FILE_UNKNOWN_LABEL);
                }
            }
        }

        /// <summary>
        /// Loads a raw data block, not a container, taking the file's bytes as the stored block.
        /// They are treated as already scrambled by nScramblingMethod with key nScramblingData, and
        /// UpdateFieldsFromData then derives the plain copy, hash, CRC and file type. A nonzero
        /// nIndex does the same for that embedded file, creating it if needed. Returns SUCCESS or
        /// an IOException message.
        /// </summary>
        public String LoadDataFromFile(String strFilepath, uint nScramblingMethod, uint nScramblingData, uint nIndex = 0)
        {
            String strError = "SUCCESS";

            if (nIndex == 0)
            {
                // Method and key are set before the read, so they change even if the file cannot
                // be opened.
                m_nScramblingMethod = nScramblingMethod;
                m_nScramblingData = nScramblingData;

                try
                {
                    // Open binary file and read into array
                    if (File.Exists(strFilepath))
                    {
                        using (FileStream fsSource = File.OpenRead(strFilepath))
                        {
                            m_nDataSize = (uint)fsSource.Length;
                            m_arrDataArea = new byte[m_nDataSize];

                            Int32 nBytesToRead = (int)fsSource.Length;
                            Int32 nOffset = 0;

                            while (nBytesToRead > 0)
                            {
                                int read = fsSource.Read(m_arrDataArea, nOffset, nBytesToRead);

                                if (read == 0)
                                {
                                    break;
                                }

                                nOffset += read;

                                nBytesToRead -= read;
                            }
                        }
                    }
                }
                catch (System.IO.IOException ex)
                {
                    strError = ex.Message;
                }

                // If the path does not exist, any earlier data array is kept, its fields are
                // recomputed under the new method and key, and the result is still SUCCESS.
                if (m_arrDataArea != null)
                {
                    UpdateFieldsFromData();
                }
            }
            else
            {
                VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
                strError = vsfTemp.LoadDataFromFile(strFilepath, nScramblingMethod, nScramblingData, 0);
            }
            
            return strError;
        }

        /// <summary>
        /// Recomputes derived fields from m_arrDataArea, which must be set: the plain copy, SHA-1
        /// and CRC32 of the stored bytes, and m_nFileType from tag strings searched for in the
        /// plain copy. The type is rebuilt from zero, so flags set earlier through SetFileType are
        /// replaced.
        /// </summary>
        public void UpdateFieldsFromData()
        {
            InitialiseUnscrambledData(m_arrDataArea);

            // Generate Hash
            SHA1 sha1Calculator = new SHA1CryptoServiceProvider();
            m_arrDataHash = sha1Calculator.ComputeHash(m_arrDataArea);

            // Generate CRC Checksum
            CRC32 crcCalculator = new CRC32();
            m_nCRCChecksum = crcCalculator.Calculate(m_arrDataArea);

            // Calculate File Type
            m_nFileType = 0x0000;

            // File Type - Selsania
            if (ArraySearch(m_arrUnscrambledDataArea, Encoding.ASCII.GetBytes("SELSANIA")))
            {
                // Each tag found adds its own flag, so a block holding both SELSANIA and NOREAD
                // gets both bits.
                m_nFileType |= FileTags.Selsania;
            }

            // File Type - Uprev
            if (ArraySearch(m_arrUnscrambledDataArea, Encoding.ASCII.GetBytes("EVC.EVC.")))
            {
                m_nFileType |= FileTags.EVC;
            }

            // File Type - Protected
            if (ArraySearch(m_arrUnscrambledDataArea, Encoding.ASCII.GetBytes("NOREAD")))
            {
                m_nFileType |= FileTags.No_Read;
            }

            // File Type - BDM
            if (ArraySearch(m_arrUnscrambledDataArea, Encoding.ASCII.GetBytes("BDM2GO")))
            {
                m_nFileType |= FileTags.BDM_2_Go;
            }
        }

        /// <summary>
        /// Serializes this object into arrDest without scrambling. The top-level file gets the
        /// 12-byte header and every main record; an embedded file gets only ADD_ records tagged
        /// with its index. Embedded files follow in list order, each made by a recursive call
        /// without padding. ProcessRawData unscrambles the body unconditionally, so these bytes
        /// need CreateFile's scrambling before they can be parsed.
        /// </summary>
        public void MakeFile(ref byte[] arrDest, bool bPadFile = true)
        {
            // Reset here because the FILE_CHECKSUM record stores the running sum.
            m_nFileChecksum = 0;

            uint uiTemp;

            List<byte> arrTempDest = new List<byte>();

            if (m_nInternalIndex == 0)
            {
                WriteToDestination(ref arrTempDest, VSF_Definitions.MagicNumberHi);
                WriteToDestination(ref arrTempDest, VSF_Definitions.MagicNumberLo);

                // The low 12 bits of the major word hold the version, and 0x1000 flags a TEA body
                // for ProcessRawData; 0x1001 is that flag with 1 in the low bits.
                switch (m_nScrambleFileMethod)
                {
                    case ScramblingMethod.SSET:
                        WriteToDestination(ref arrTempDest, VSF_Definitions.VersionMajor);
                        WriteToDestination(ref arrTempDest, VSF_Definitions.VersionMinor);
                        break;
                    case ScramblingMethod.TEA:
                        ushort nTemp = 0x1001;
                        WriteToDestination(ref arrTempDest, nTemp);
                        WriteToDestination(ref arrTempDest, VSF_Definitions.VersionMinor);
                        break;
                    default:
                        break;
                }
                uiTemp = 4;
                WriteToDestination(ref arrTempDest, LABELS.FILE_TYPE);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nFileType);

                uiTemp = 4;
                WriteToDestination(ref arrTempDest, LABELS.VKEY_REQUIRED);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nVKeyType);

                uiTemp = 4;
                WriteToDestination(ref arrTempDest, LABELS.CUSTOMER_TYPE);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nCustomerType);

                uiTemp = 4;
                WriteToDestination(ref arrTempDest, LABELS.CUSTOMER_NUMBER);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nCustomerNumber);

                uiTemp = (uint)m_strManufacturer.Length;
                WriteToDestination(ref arrTempDest, LABELS.VEHICLE_MANUFACTURER);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strManufacturer);

                uiTemp = (uint)m_strModel.Length;
                WriteToDestination(ref arrTempDest, LABELS.VEHICLE_MODEL);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strModel);

                uiTemp = (uint)m_strECUType.Length;
                WriteToDestination(ref arrTempDest, LABELS.ECU_MODEL);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strECUType);

                uiTemp = (uint)m_strVIN.Length;
                WriteToDestination(ref arrTempDest, LABELS.VEHICLE_VIN);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strVIN);

                // The creation date is replaced by the current local time on every save, so a
                // loaded date does not survive a round trip.
                m_strDateCreated = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                uiTemp = (uint)m_strDateCreated.Length;
                WriteToDestination(ref arrTempDest, LABELS.DATE_CREATED);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strDateCreated);

                uiTemp = 8;
                // Written before the data records, so the reader knows the method and key when the
                // DATA record arrives.
                WriteToDestination(ref arrTempDest, LABELS.DATA_SCRAMBLED);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nScramblingMethod);
                WriteToDestination(ref arrTempDest, m_nScramblingData);

                // Written as length, checksum, hash, then data. On load, the length and both check
                // values are therefore known when the data arrives, and the DATA case verifies
                // them.
                if (m_nDataSize != UInt32.MaxValue)
                {
                    uiTemp = 4;
                    WriteToDestination(ref arrTempDest, LABELS.DATA_LENGTH);
                    WriteToDestination(ref arrTempDest, uiTemp);
                    WriteToDestination(ref arrTempDest, m_nDataSize);

                    uiTemp = 4;
                    WriteToDestination(ref arrTempDest, LABELS.DATA_CHECKSUM);
                    WriteToDestination(ref arrTempDest, uiTemp);
                    WriteToDestination(ref arrTempDest, m_nCRCChecksum);

                    uiTemp = 20;
                    WriteToDestination(ref arrTempDest, LABELS.DATA_HASH);
                    WriteToDestination(ref arrTempDest, uiTemp);
                    WriteToDestination(ref arrTempDest, m_arrDataHash);

                    uiTemp = m_nDataSize;
                    WriteToDestination(ref arrTempDest, LABELS.DATA);
                    WriteToDestination(ref arrTempDest, uiTemp);
                    WriteToDestination(ref arrTempDest, m_arrDataArea);
                }

                // The value stored is the byte sum of every label, length and value written so far
                // through the byte overloads, including this record's own label and length bytes.
                // String bytes are not included. Example: the label bytes 0D 00 96 5A add 253 and
                // the length bytes 04 00 00 00 add 4.
                uiTemp = 4;
                WriteToDestination(ref arrTempDest, LABELS.FILE_CHECKSUM);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nFileChecksum);

                uiTemp = 4;
                WriteToDestination(ref arrTempDest, LABELS.APP_TYPE);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nAppType);

                uiTemp = (uint)m_strTitle.Length;
                WriteToDestination(ref arrTempDest, LABELS.FILE_NAME);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strTitle);

                uiTemp = (uint)m_strDescription.Length;
                WriteToDestination(ref arrTempDest, LABELS.FILE_DESCRIPTION);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strDescription);

                uiTemp = (uint)m_strBluefinSerial.Length;
                WriteToDestination(ref arrTempDest, LABELS.BLUEFIN_SERIAL);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strBluefinSerial);

                uiTemp = 4;
                WriteToDestination(ref arrTempDest, LABELS.BLUEFIN_LOCATION);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nBluefinLocation);

                uiTemp = 4;
                WriteToDestination(ref arrTempDest, LABELS.BLUEFIN_DATABASE_SECTION);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nDatabaseSection);

                uiTemp = 32;
                WriteToDestination(ref arrTempDest, LABELS.BLUEFIN_CHECKSUMS);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_arrBluefinChecksums);

                // Extended
                uiTemp = (uint)m_strECUID.Length;
                WriteToDestination(ref arrTempDest, LABELS.ECU_ID);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strECUID);

                uiTemp = 64;
                WriteToDestination(ref arrTempDest, LABELS.SECURITY_RESPONSE);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_arrSecurityResponse);
                
                uiTemp = 8;
                WriteToDestination(ref arrTempDest, LABELS.SECURITY_SEED);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_arrSecuritySeed);
                ///////////////////
            }
            else
            {
                // Embedded label: the enum value with bits 8 to 15 cleared, then the index shifted
                // into them. Example: index 2 turns 0x5B96000F into 0x5B96020F.
                UInt32 uiLabel = (((UInt32)LABELS.ADD_DATA_SCRAMBLED & 0xFFFF00FF) | (m_nInternalIndex << 8));
                uiTemp = 8;
                WriteToDestination(ref arrTempDest, uiLabel);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nScramblingMethod);
                WriteToDestination(ref arrTempDest, m_nScramblingData);

                // As for the main file, the data records are written only when a size is known,
                // so an embedded file made by an indexed setter or getter saves without data.
                if (m_nDataSize != UInt32.MaxValue)
                {
                    uiLabel = (((UInt32)LABELS.ADD_DATA_LENGTH & 0xFFFF00FF) | (m_nInternalIndex << 8));
                    uiTemp = 4;
                    WriteToDestination(ref arrTempDest, uiLabel);
                    WriteToDestination(ref arrTempDest, uiTemp);
                    WriteToDestination(ref arrTempDest, m_nDataSize);

                    uiLabel = (((UInt32)LABELS.ADD_DATA_CHECKSUM & 0xFFFF00FF) | (m_nInternalIndex << 8));
                    uiTemp = 4;
                    WriteToDestination(ref arrTempDest, uiLabel);
                    WriteToDestination(ref arrTempDest, uiTemp);
                    WriteToDestination(ref arrTempDest, m_nCRCChecksum);

                    uiLabel = (((UInt32)LABELS.ADD_DATA_HASH & 0xFFFF00FF) | (m_nInternalIndex << 8));
                    uiTemp = 20;
                    WriteToDestination(ref arrTempDest, uiLabel);
                    WriteToDestination(ref arrTempDest, uiTemp);
                    WriteToDestination(ref arrTempDest, m_arrDataHash);

                    uiLabel = (((UInt32)LABELS.ADD_DATA & 0xFFFF00FF) | (m_nInternalIndex << 8));
                    uiTemp = m_nDataSize;
                    WriteToDestination(ref arrTempDest, uiLabel);
                    WriteToDestination(ref arrTempDest, uiTemp);
                    WriteToDestination(ref arrTempDest, m_arrDataArea);
                }

                uiLabel = (((UInt32)LABELS.ADD_FILE_NAME & 0xFFFF00FF) | (m_nInternalIndex << 8));
                uiTemp = (uint)m_strTitle.Length;
                WriteToDestination(ref arrTempDest, uiLabel);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strTitle);

                uiLabel = (((UInt32)LABELS.ADD_FILE_DESCRIPTION & 0xFFFF00FF) | (m_nInternalIndex << 8));
                uiTemp = (uint)m_strDescription.Length;
                WriteToDestination(ref arrTempDest, uiLabel);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strDescription);

                uiLabel = (((UInt32)LABELS.ADD_BLUEFIN_SERIAL & 0xFFFF00FF) | (m_nInternalIndex << 8));
                uiTemp = (uint)m_strBluefinSerial.Length;
                WriteToDestination(ref arrTempDest, uiLabel);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_strBluefinSerial);

                uiLabel = (((UInt32)LABELS.ADD_BLUEFIN_LOCATION & 0xFFFF00FF) | (m_nInternalIndex << 8));
                uiTemp = 4;
                WriteToDestination(ref arrTempDest, uiLabel);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nBluefinLocation);

                uiLabel = (((UInt32)LABELS.ADD_BLUEFIN_DATABASE_SECTION & 0xFFFF00FF) | (m_nInternalIndex << 8));
                uiTemp = 4;
                WriteToDestination(ref arrTempDest, uiLabel);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_nDatabaseSection);

                uiLabel = (((UInt32)LABELS.ADD_BLUEFIN_CHECKSUMS & 0xFFFF00FF) | (m_nInternalIndex << 8));
                uiTemp = 32;
                WriteToDestination(ref arrTempDest, uiLabel);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_arrBluefinChecksums);

                // Extended
                uiLabel = (((UInt32)LABELS.ADD_ECU_ID & 0xFFFF00FF) | (m_nInternalIndex << 8));
                uiTemp = (uint)m_strECUID.Length;
                WriteToDestination(ref arrTempDest, uiLabel);
                WriteToDestination(ref arrTempDest, uiTemp);                
                WriteToDestination(ref arrTempDest, m_strECUID);

                uiLabel = (((UInt32)LABELS.ADD_SECURITY_RESPONSE & 0xFFFF00FF) | (m_nInternalIndex << 8));
                uiTemp = 64;
                WriteToDestination(ref arrTempDest, uiLabel);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_arrSecurityResponse);

                uiLabel = (((UInt32)LABELS.ADD_SECURITY_SEED & 0xFFFF00FF) | (m_nInternalIndex << 8));
                uiTemp = 8;
                WriteToDestination(ref arrTempDest, uiLabel);
                WriteToDestination(ref arrTempDest, uiTemp);
                WriteToDestination(ref arrTempDest, m_arrSecuritySeed);
                ///////////////////
            }

            VspireFileFormat vsfTemp;

            for (int i = 0; i < m_arrAdditionalFiles.Count; i++)
            {
                // Looking each entry up again by its index yields that entry itself, since
                // GetDataFromIndex never adds a second file with an index already in the list.
                vsfTemp= GetDataFromIndex(m_arrAdditionalFiles[i].GetIndex(), false);
                if (vsfTemp != null)
                {
                    byte[] arrTemp = null;
                    // Embedded files are not padded, because padding is added once, to the whole
                    // top-level image. Their bytes pass through the byte overload and add to this
                    // object's sum only after FILE_CHECKSUM has been written, so they do not
                    // change the stored value.
                    vsfTemp.MakeFile(ref arrTemp, false);

                    WriteToDestination(ref arrTempDest, arrTemp);
                }
            }

            if (m_nScrambleFileMethod == ScramblingMethod.TEA)
            {
                if (bPadFile)
                {
                    // Pads the body after the header to a multiple of 8 bytes for TEA. Example: 33
                    // bytes give a 21-byte body; 21 mod 8 = 5 and nByteMod = 3, so three zeros
                    // make it 24. A body already a multiple of 8 gives nByteMod 8, and the mod 8
                    // in the loop then adds none.
                    int nByteMod = 8 - (arrTempDest.Count - 12) % 8;

                    for (int i = 0; i < nByteMod % 8; i++)
                    {
                        arrTempDest.Add((byte)0);
                    }
                }
            }

            arrDest = new byte[arrTempDest.Count];

            for (int i = 0; i < arrTempDest.Count; i++)
            {
                arrDest[i] = arrTempDest[i];
            }
        }

        /// <summary>
        /// Builds the image with MakeFile, scrambles everything after the 12-byte header in place
        /// so the magic and version stay readable, and writes it, replacing any existing file. The
        /// SSET key 2 matches the key ProcessRawData uses to undo it.
        /// </summary>
        public void CreateFile(String strFilepath)
        {
            byte[] arrTemp = null;
            MakeFile(ref arrTemp);

            switch (m_nScrambleFileMethod)
            {
                case ScramblingMethod.SSET:
                    ScramblingRoutines.SSet(arrTemp, 12, arrTemp.Length - 12, 2);
                    break;
                case ScramblingMethod.TEA:
                    ScramblingRoutines.TEASet(arrTemp, 12, arrTemp.Length - 12);
                    break;
                default:
                    break;
            }

            using (FileStream fs = System.IO.File.Create(strFilepath))
            {
                fs.Write(arrTemp, 0, arrTemp.Length);
            }
        }

        /// <summary>
        /// Each byte written here is added to m_nFileChecksum as a uint, which wraps on overflow in
        /// the default unchecked context; the number and label overloads funnel into this one.
        /// </summary>
        private void WriteToDestination(ref List<byte> arrDest, byte[] arrData)
        {
            for (int i = 0; i < arrData.Length; i++)
            {
                m_nFileChecksum += arrData[i];
                arrDest.Add(arrData[i]);
            }
        }

        /// <summary>
        /// Little-endian, matching GetIntFromArray: 0x5A96000C becomes 0C 00 96 5A.
        /// </summary>
        private void WriteToDestination(ref List<byte> arrDest, uint nData)
        {
            byte[] arrTempData = new byte[4];
            arrTempData[3] = (byte)((nData >> 24) & 0xFF);
            arrTempData[2] = (byte)((nData >> 16) & 0xFF);
            arrTempData[1] = (byte)((nData >> 8) & 0xFF);
            arrTempData[0] = (byte)(nData & 0xFF);

            WriteToDestination(ref arrDest, arrTempData);
        }

        private void WriteToDestination(ref List<byte> arrDest, ushort nData)
        {
            byte[] arrTempData = new byte[2];
            arrTempData[1] = (byte)((nData >> 8) & 0xFF);
            arrTempData[0] = (byte)(nData & 0xFF);

            WriteToDestination(ref arrDest, arrTempData);
        }

        /// <summary>
        /// Labels go out as their 32-bit value. Embedded labels are built as uint and use the uint
        /// overload instead.
        /// </summary>
        private void WriteToDestination(ref List<byte> arrDest, LABELS nData)
        {
            WriteToDestination(ref arrDest, (UInt32)nData);
        }

        /// <summary>
        /// Writes one byte per char, keeping only the low 8 bits, and does not add to the file
        /// checksum. The length record before it counts chars, which equals the bytes written here.
        /// </summary>
        private void WriteToDestination(ref List<byte> arrDest, string strInput)
        {
            for (int i = 0; i < strInput.Length; i++)
            {
                arrDest.Add((byte)strInput[i]);
            }
        }

        /// <summary>
        /// Tells whether arrToFind occurs in arrData at or after nStartIndex. It finds each
        /// occurrence of the first byte, stops once a match could no longer fit, and compares that
        /// window. Example: looking for NOREAD in 10 bytes tries only start positions 0 to 4. An
        /// empty arrData gives false; arrToFind must not be empty, since its first byte is read.
        /// </summary>
        private bool ArraySearch(byte[] arrData, byte[] arrToFind, int nStartIndex = 0)
        {
            int nNextIndex = Array.IndexOf(arrData, arrToFind[0], nStartIndex);

            while ((nNextIndex >= 0) && (nNextIndex <= (arrData.Length - arrToFind.Length)))
            {
                byte[] arrTempData = new byte[arrToFind.Length];
                Buffer.BlockCopy(arrData, nNextIndex, arrTempData, 0, arrToFind.Length);

                if (arrTempData.SequenceEqual(arrToFind))
                {
                    return true;
                }

                nNextIndex = Array.IndexOf(arrData, arrToFind[0], nNextIndex + 1);
            }

            return false;
        }

        public void SetFileType(uint nFileType, uint nIndex = 0)
        {
            // Index 0 sets this object's value; any other index sets it on that embedded file,
            // creating the file first if it does not exist. The other indexed setters follow the
            // same rule.
            if (nIndex == 0)
            {
                m_nFileType = nFileType;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetFileType(nFileType);
        }

        public void SetVIN(String strVIN, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_strVIN = strVIN;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetVIN(strVIN);
        }

        private void SetCRCChecksum(uint nChecksum, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_nCRCChecksum = nChecksum;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetCRCChecksum(nChecksum);
        }

        public uint GetFileType(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                return m_nFileType;
            }

            // Getters given a nonzero index also create the embedded file when it is missing, so a
            // query for an unknown index adds an empty file that MakeFile will then write.
            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetFileType();
        }

        public String GetVIN(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                return m_strVIN;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetVIN();
        }

        private uint GetDataSize(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                return m_nDataSize;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetDataSize();
        }

        public byte[] GetData(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                // Returns the stored, scrambled array itself, not a copy. Changes made through it
                // are not reflected in the hash and CRC until UpdateFieldsFromData runs.
                return m_arrDataArea;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetData();
        }

        public uint GetAppType(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                return m_nAppType;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetAppType();
        }
        
        public void SetAppType(uint nAppType, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_nAppType = nAppType;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetAppType(nAppType);
        }

        private void SetDataSize(uint nSize, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_nDataSize = nSize;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetDataSize(nSize);
        }

        private void SetDataHash(byte[] arrHash, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                // Copies the given hash; the loader uses this for embedded files.
                int nLength = arrHash.Length;
                m_arrDataHash = new byte[nLength];

                for (int i = 0; i < nLength; i++)
                {
                    m_arrDataHash[i] = arrHash[i];
                }
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetDataHash(arrHash);
            return;
        }

        public void SetData(byte[] arrData, uint nIndex = 0)
        {    
            // Takes plain bytes. It keeps one copy as the plain data, scrambles a second copy with
            // the current method and key to form the stored block, and then recomputes hash, CRC
            // and file type from it. The method and key must be set first; a fresh object has
            // method NONE and stores the bytes unchanged.
            if (nIndex == 0)
            {
                int nLength = arrData.Length;
                m_arrUnscrambledDataArea = new byte[nLength];

                for (int i = 0; i < nLength; i++)
                {
                    m_arrUnscrambledDataArea[i] = arrData[i];
                }

                m_arrDataArea = new byte[nLength];

                for (int i = 0; i < nLength; i++)
                {
                    m_arrDataArea[i] = m_arrUnscrambledDataArea[i];
                }

                switch (m_nScramblingMethod)
                {
                    case ScramblingMethod.SSET:
                        ScramblingRoutines.SSet(m_arrDataArea, 0, nLength, (int)m_nScramblingData);
                        break;
                    case ScramblingMethod.TEA:
                        ScramblingRoutines.TEASet(m_arrDataArea, 0, nLength);
                        break;
                    default:
                        break;
                }

                m_nDataSize = (uint)nLength;
                // UpdateFieldsFromData rebuilds the plain copy by unscrambling the stored block,
                // replacing the copy made above.
                UpdateFieldsFromData();
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetData(arrData);
        }

        private byte[] GetDataHash(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                return m_arrDataHash;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetDataHash();
        }

        private uint GetCRCChecksum(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                return m_nCRCChecksum;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetCRCChecksum();
        }

        private void InitialiseUnscrambledData(byte[] arrData, uint nIndex = 0)
        {
            // Rebuilds m_arrUnscrambledDataArea from a copy of arrData using this object's method
            // and key, leaving the input array untouched. A method other than SSET or TEA leaves
            // the copy as given.
            if (nIndex == 0)
            {
                m_arrUnscrambledDataArea = new byte[arrData.Length];

                for (int i = 0; i < m_arrUnscrambledDataArea.Length; i++)
                {
                    m_arrUnscrambledDataArea[i] = arrData[i];
                }

                switch (m_nScramblingMethod)
                {
                    case ScramblingMethod.SSET:
                        ScramblingRoutines.SunSet(m_arrUnscrambledDataArea, 0, m_arrUnscrambledDataArea.Length, (int)m_nScramblingData);
                        break;
                    case ScramblingMethod.TEA:
                        ScramblingRoutines.UnTEASet(m_arrUnscrambledDataArea, 0, m_arrUnscrambledDataArea.Length);
                        break;
                    default:
                        break;
                }
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.InitialiseUnscrambledData(arrData);
        }

        private UInt32 GetIndex()
        {
            return m_nInternalIndex;
        }

        private void SetIndex(UInt32 nIndex)
        {
            m_nInternalIndex = nIndex;
        }

        /// <summary>
        /// Index 0 is this object. Otherwise it returns the embedded file with that index, or, when
        /// bCreate is set, a new empty one given that index and appended to the list. Without
        /// bCreate, a missing index gives null. Only this object's own list is searched.
        /// </summary>
        public VspireFileFormat GetDataFromIndex(uint nIndex, bool bCreate)
        {
            VspireFileFormat vsfTemp = null;

            if (nIndex == 0)
            {
                return this;
            }

            for (int i = 0; i < m_arrAdditionalFiles.Count; i++)
            {
                if (nIndex == m_arrAdditionalFiles[i].GetIndex())
                {
                    return m_arrAdditionalFiles[i];
                }
            }

            if (bCreate)
            {
                // The new file starts in the reset state, with scrambling method NONE, until
                // records or setters fill it.
                vsfTemp = new VspireFileFormat();
                vsfTemp.SetIndex(nIndex);
                m_arrAdditionalFiles.Add(vsfTemp);
            }

            return vsfTemp;
        }

        private void SetFileTitle(String strTitle, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_strTitle = strTitle;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetFileTitle(strTitle);
        }

        private void SetFileDescription(String strDescription, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_strDescription = strDescription;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetFileDescription(strDescription);
        }

        public void SetBluefinSerial(String strSerial, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_strBluefinSerial = strSerial;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetBluefinSerial(strSerial);
        }

        private void SetBluefinLocation(uint nLocation, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_nBluefinLocation = nLocation;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetBluefinLocation(nLocation);
        }

        public String GetFileTitle(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                return m_strTitle;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetFileTitle();
        }

        public String GetFileDescription(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                return m_strDescription;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetFileDescription();
        }

        private void SetECUID(String strECUID, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_strECUID = strECUID;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetECUID(strECUID);
        }

        public String GetBluefinSerial(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                return m_strBluefinSerial;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetBluefinSerial();
        }

        public uint GetBluefinLocation(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                return m_nBluefinLocation;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetBluefinLocation();
        }

        private void SetDatabaseSection(uint nSection, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_nDatabaseSection = nSection;
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetDatabaseSection(nSection);
        }

        public bool IsDatabaseSection(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                // True only for section value 1; any other value, including the default 0, gives
                // false.
                return (m_nDatabaseSection == 0x01);
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.IsDatabaseSection();
        }

        private void SetBluefinChecksums(byte[] arrChecksums, uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                m_arrBluefinChecksums = new byte[arrChecksums.Length];
                for (int i = 0; i < arrChecksums.Length; i++)
                {
                    m_arrBluefinChecksums[i] = arrChecksums[i];
                }
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetBluefinChecksums(arrChecksums);
        }

        // Extended
        public byte[] GetBluefinChecksums(uint nIndex = 0)
        {
            if (nIndex == 0)
            {
                // Returns the held array itself, not a copy.
                return m_arrBluefinChecksums;
            }
            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            return vsfTemp.GetBluefinChecksums();
        }

        private void SetSecurityResponse (byte[] arrResponse, uint nIndex = 0)
        {
            if (nIndex==0)
            {
                // Copies the given bytes; the loader has already capped them at 64.
                m_arrSecurityResponse = new byte[arrResponse.Length];
                for (int i=0; i < arrResponse.Length; i++)
                {
                    m_arrSecurityResponse[i] = arrResponse[i];
                }
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetSecurityResponse(arrResponse);
        }

        private void SetSecuritySeed(byte[] arrSeed, uint nIndex=0)
        {     
            if (nIndex==0)
            {
                // Copies the given bytes; the loader has already capped them at 8.
                m_arrSecuritySeed = new byte[arrSeed.Length];
                for (int i=0;i<arrSeed.Length;i++)
                {
                    m_arrSecuritySeed[i] = arrSeed[i];
                }
                return;
            }

            VspireFileFormat vsfTemp = GetDataFromIndex(nIndex, true);
            vsfTemp.SetSecuritySeed(arrSeed);
        }
    }
}

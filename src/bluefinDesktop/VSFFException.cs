/*
 * Exception that carries one file-format error code from FF_ERRORS, and GetMessage turns that code
 * into text for the user. The code is not passed to the base Exception, so its Message property
 * gives only the default text.
 */
using System;

namespace bluefinDesktop
{
    class VSFFException : Exception
    {
        // This error code is an unsigned long because we don't need negative values AND
        // because HRESULT codes are unsigned longs.
        public enum FF_ERRORS : uint
        {
            // NO_ERROR Must always be 0
            NO_ERROR = 0,

            //ERROR CODES
           NO_MAGIC_NUMBER  = 0xDEAD0001,
           /// <summary>
           /// The error codes share one high 16-bit value and count upwards in the low 16 bits,
           /// starting from 1 at NO_MAGIC_NUMBER.
           /// </summary>
           WRONG_VERSION = 0xDEAD0002,
           CORRUPT_FILE_UNKNOWN_LABEL = 0xDEAD0003,
           CORRUPT_FILE_DATA_LENGTH = 0xDEAD0004,
           CORRUPT_FILE_INCORRECT_CRC = 0xDEAD0005,
           CORRUPT_FILE_INCORRECT_HASH = 0xDEAD0006,
        }

        /// <summary>
        /// Set once by the constructor and never changed afterwards.
        /// </summary>
        private FF_ERRORS m_nErrorCode;

        // Constructors:
        public VSFFException( FF_ERRORS nErrorCode)
        {
            m_nErrorCode = nErrorCode;
        }

        /// <summary>
        /// Maps each error code to a fixed sentence. NO_ERROR, or any value outside the listed
        /// codes, yields an empty string because no case matches.
        /// </summary>
        public string GetMessage()
        {
            string strError = "";
            switch (m_nErrorCode)
            {
                case FF_ERRORS.NO_MAGIC_NUMBER:
                    {
                        strError = "Invalid File, there is no magic number at the start of the file.";
                        break;
                    }

                case FF_ERRORS.WRONG_VERSION:
                    {
                        strError = "Invalid File, version is too high for this application";
                        break;
                    }

                case FF_ERRORS.CORRUPT_FILE_UNKNOWN_LABEL:
                    {
                        strError = "Corrupt file, unknown label found";
                        break;
                    }

                case FF_ERRORS.CORRUPT_FILE_DATA_LENGTH:
                    {
                        strError = "Corrupt file, data length incorrect";
                        break;
                    }

                case FF_ERRORS.CORRUPT_FILE_INCORRECT_CRC:
                    {
                        strError = "Corrupt file, CRC incorrect";
                        break;
                    }

                case FF_ERRORS.CORRUPT_FILE_INCORRECT_HASH:
                    {
                        strError = "Corrupt file, hash incorrect";
                        break;
                    }
            }

            return strError;
        }

    }
}

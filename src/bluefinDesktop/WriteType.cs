/*
 * Codes that choose whether output goes to a file or a byte array.
 */
namespace bluefinDesktop
{
    class WriteType
    {
        public const uint TO_FILE = 1;
        public const uint TO_ARRAY = 2;
    }
}

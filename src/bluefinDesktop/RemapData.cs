/*
 * One remap entry: its shown title and description, plus location, database flag and data bytes.
 */
namespace bluefinDesktop
{
    public class RemapData
    {
        public string strTitle;
        public string strDescription;
        public uint nLocation;
        public bool bIsDatabase;
        public byte[] arrData;
    }
}

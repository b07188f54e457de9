/*
 * A mutable record of a file's counts and names; HomePersonName may remain null.
 */
namespace FTM.Data.DB
{
    public class FtmFileInfo
    {
        public int Version;
        public int Revision;
        public long PeopleCount;
        public long MediaCount;
        public string HomePersonName;
    }
}

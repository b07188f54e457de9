/*
 * Holds a file's version, revision and year, which only the constructors assign.
 */
namespace FTM.Data.DB
{
    public class FileDescriptor
    {
        /// <summary>
        /// Year is left at 0 here, which is what ConvertTests expects in the /fd answer.
        /// </summary>
        public FileDescriptor(int version, int revision)
            : this(version, revision, 0)
        {
        }

        public FileDescriptor(int version, int revision, int year)
        {
            this.Version = version;
            this.Revision = revision;
            this.Year = year;
        }

        public int Version { get; private set; }

        public int Revision { get; private set; }

        public int Year { get; private set; }
    }
}

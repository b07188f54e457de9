/*
 * Tests DdaProviderFactory against files in the VistaDB stub's format: the signature, a password
 * line, then tab-separated tables. One shared three-table text drives most tests, and string
 * replacements remove or alter single settings. The static constructor sets FTM_DB_B1 and
 * FTM_DB_B2, the values DbUtil.GetB returns for 1 and 2, before any test runs.
 */
using FTM.Data.DB.DDA;
using System;
using System.IO;
using System.Linq;
using System.Text;
using VistaDB;
using Xunit;

namespace FTM.Data.DB.Tests
{
    public class DdaProviderFactoryTests
    {
        public const string ProjectId = "0f8fad5b-d9cb-469f-a165-70867728950e";

        /// <summary>
        /// Each header line starts with the table name, so Setting has the columns ID, Name and
        /// Value. HomePerson is 2, the ID of Charles Babbage, and Person holds 2 rows and MediaFile
        /// 1, which are the expected counts.
        /// </summary>
        public const string Tables =
            "Setting\tID\tName\tValue\n1\tVersion\t20110914\n2\tFileRevision\t7\n3\tHomePerson\t2\n4\tProjectID\t" + ProjectId + "\n\n" +
            "Person\tID\tName\n1\tAda Lovelace\n2\tCharles Babbage\n\n" +
            "MediaFile\tID\tPath\n1\tportrait.jpg\n";

        private readonly DdaProviderFactory factory = new DdaProviderFactory();

        /// <summary>
        /// A static constructor runs once, before the first instance, so every test's factory sees
        /// both variables.
        /// </summary>
        static DdaProviderFactoryTests()
        {
            Environment.SetEnvironmentVariable("FTM_DB_B1", "test-b1");
            Environment.SetEnvironmentVariable("FTM_DB_B2", "test-b2");
        }

        /// <summary>
        /// Writes a file in the VistaDB stand-in's format.
        /// </summary>
        public static string Write(string tables, string password = "test-b2")
        {
            // Must match the stub's Signature byte for byte, or Connect throws.
            byte[] signature = { 04, 00, 03, 00, 00, 00, 00, 00, 00, 00, 04, 00, 00, 00, 00, 00, 00, 0x80 };
            string path = Path.GetTempFileName();
            // The password becomes the first line, which Connect compares with the password it is
            // given, and the tables follow after a single newline.
            File.WriteAllBytes(path, signature.Concat(Encoding.UTF8.GetBytes(password + "\n" + tables)).ToArray());
            return path;
        }

        [Fact]
        public void CanOpenAcceptsOnlyTheSignatureOfAFileItCanHave()
        {
            string path = Write(Tables);
            Assert.True(this.factory.CanOpen(path));

            string shortFile = Path.GetTempFileName();
            // Seventeen bytes is one short of the 18-byte signature, so the file must be rejected.
            File.WriteAllBytes(shortFile, File.ReadAllBytes(path).Take(17).ToArray());
            Assert.False(this.factory.CanOpen(shortFile));

            string otherBytes = Path.GetTempFileName();
            // This is at least 18 bytes long, so only a byte comparison can reject it.
            File.WriteAllText(otherBytes, "SQLite format 3\0 and more");
            Assert.False(this.factory.CanOpen(otherBytes));

            // A missing path must give false, not an exception.
            Assert.False(this.factory.CanOpen(path + ".missing"));

            // While another handle holds the file, the test expects CanOpen to report false.
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Assert.False(this.factory.CanOpen(path));
            }
        }

        [Fact]
        public void GetFileDescriptorReadsVersionAndRevision()
        {
            FileDescriptor fd = this.factory.GetFileDescriptor(Write(Tables));
            Assert.Equal(20110914, fd.Version);
            Assert.Equal(7, fd.Revision);

            // With no Version row, the version falls back to 20070723, while the revision still
            // comes from the table.
            fd = this.factory.GetFileDescriptor(Write("Setting\tID\tName\tValue\n2\tFileRevision\t3\n"));
            Assert.Equal(20070723, fd.Version);
            Assert.Equal(3, fd.Revision);
        }

        [Fact]
        public void GetFileInfoCountsAndFindsTheHomePerson()
        {
            FtmFileInfo ffi = this.factory.GetFileInfo(Write(Tables));
            Assert.Equal(20110914, ffi.Version);
            Assert.Equal(7, ffi.Revision);
            Assert.Equal(2, ffi.PeopleCount);
            Assert.Equal(1, ffi.MediaCount);
            Assert.Equal("Charles Babbage", ffi.HomePersonName);

            // A missing HomePerson setting, or one that points at an ID with no Person row (9),
            // gives a null name rather than an exception.
            Assert.Null(this.factory.GetFileInfo(Write(Tables.Replace("HomePerson", "Other"))).HomePersonName);
            Assert.Null(this.factory.GetFileInfo(Write(Tables.Replace("HomePerson\t2", "HomePerson\t9"))).HomePersonName);
        }

        [Fact]
        public void GetProjectIdParsesTheSetting()
        {
            Assert.Equal(new Guid(ProjectId), this.factory.GetProjectID(Write(Tables)));
            // A missing ProjectID setting gives Guid.Empty.
            Assert.Equal(Guid.Empty, this.factory.GetProjectID(Write(Tables.Replace("ProjectID", "Other"))));
        }

        [Fact]
        public void ConnectExRetriesWithTheFirstPasswordOnlyOnError176()
        {
            // A file with test-b2 opens. One with test-b1 opens through the retry that error 176
            // triggers. With neither password, the VistaDBException reaches the caller.
            Assert.Equal(new Guid(ProjectId), this.factory.GetProjectID(Write(Tables, "test-b2")));
            Assert.Equal(new Guid(ProjectId), this.factory.GetProjectID(Write(Tables, "test-b1")));
            Assert.Throws<VistaDBException>(() => this.factory.GetProjectID(Write(Tables, "other")));
        }
    }
}

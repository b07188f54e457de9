/*
 * Reads identifying facts from database files of one format: a check on the first bytes, plus
 * version, revision, people and media counts, home person name and project ID. DdaProviderFactory
 * opens the file directly through VistaDB with ConnectEx, reads the Setting, Person and MediaFile
 * tables, and closes the connection in a finally block. DdaProviderFactoryWrapper overrides the
 * three public readers to run convert.exe from the application folder instead. It passes a flag
 * and the quoted path, then reads the answer from a named memory-mapped block that it created
 * before the launch. CanOpen and the remaining members come from the base factory.
 */
using FTM.Data.DB;
using FTM.Data.NextDB;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Windows.Forms;
using VistaDB;
using VistaDB.Provider;

namespace FTM.Data.DB.DDA
{
    public class DdaProviderFactory : DbProviderFactory
    {
        public override bool CanOpen(string filename)
        {
            byte[] signature = { 04, 00, 03, 00, 00, 00, 00, 00, 00, 00, 04, 00, 00, 00, 00, 00, 00, 0x80 };
            byte[] header = new byte[signature.Length];

            try
            {
                // Opens with read-data rights and no sharing, so if another process holds the file
                // open the open fails with an IOException and CanOpen returns false; the buffer
                // size equals the header length.
                using (var fs = new FileStream(filename, FileMode.Open, FileSystemRights.ReadData, FileShare.None, header.Length, FileOptions.SequentialScan))
                {
                    fs.Read(header, 0, header.Length);
                    fs.Close();
                }

                // Only an exact match of all 18 leading bytes is accepted. A file shorter than 18
                // bytes leaves zeros at the end of header, so it never matches, because the last
                // expected byte is 0x80.
                return header.SequenceEqual(signature);
            }
            catch (IOException)
            {
                // Only these four exception types become false; any other, such as
                // ArgumentException for an empty path, propagates to the caller.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        public override IFtmDatabaseNext CreateDataProvider(IFtmFileDatabase storage, bool open)
        {
            throw new NotImplementedException();
        }

        public override IFtmFileDatabase CreateStorageProvider(string filename)
        {
            throw new NotImplementedException();
        }

        public override IDbAnalyzer CreateAnalyzer(bool extended)
        {
            throw new NotImplementedException();
        }

        public override IDataExportProvider CreateDataExportProvider(string filename)
        {
            throw new NotImplementedException();
        }

        public override FileDescriptor GetFileDescriptor(string filename)
        {
            // The file's read-only attribute is copied into the connection so a read-only file is
            // opened with ReadOnly set, while Exclusive asks for sole access.
            bool read_only = (File.GetAttributes(filename) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            VistaDBDatabase vista = new VistaDBDatabase() { DatabaseName = filename, Exclusive = true, ReadOnly = read_only };

            // ConnectEx sets the password and may retry once with a second one before connecting.
            vista.ConnectEx();

            int version;
            int revision;

            try
            {
                // GetFileVersion opens and closes the Setting table itself, and the finally block
                // closes the connection even when that read throws.
                this.GetFileVersion(vista, out version, out revision);
            }
            finally
            {
                vista.Close();
            }

            return new FileDescriptor(version, revision);
        }

        public override FtmFileInfo GetFileInfo(string filename)
        {
            bool read_only = (File.GetAttributes(filename) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            VistaDBDatabase vista = new VistaDBDatabase() { DatabaseName = filename, Exclusive = true, ReadOnly = read_only };

            vista.ConnectEx();

            try
            {
                return this.GetFileInfo(vista);
            }
            finally
            {
                vista.Close();
            }
        }

        public override Guid GetProjectID(string filename)
        {
            bool read_only = (File.GetAttributes(filename) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            var vista = new VistaDBDatabase() { DatabaseName = filename, Exclusive = true, ReadOnly = read_only };
            vista.ConnectEx();

            Guid projectId = Guid.Empty;

            try
            {
                var setting = new VistaDBTable(vista, "Setting");
                setting.Open();

                // Matches rows whose column at index 1 equals ProjectID, and the value is then
                // read from the column at index 2.
                var filter = setting.ColumnName(1) + "='ProjectID'";

                if (setting.SetFilter(filter) && !setting.EndOfSet())
                {
                    // Guid.TryParse writes Guid.Empty when the text is not a GUID, so an
                    // unparsable value and a missing row both give Guid.Empty.
                    Guid.TryParse(setting.GetString(2), out projectId);
                }

                setting.ClearFilter();
                setting.Close();
            }
            finally
            {
                vista.Close();
            }

            return projectId;
        }

        private void GetFileVersion(VistaDBDatabase vista, out int version, out int revision)
        {
            // These defaults stand only when no row is found; int.TryParse writes 0 on failure, so
            // a found row whose text is "abc" gives version 0, not 20070723.
            version = 20070723;
            revision = 0;

            VistaDBTable setting = new VistaDBTable(vista, "Setting");
            setting.Open();

            // Looks up the row with ID 1 through the Setting_ID_IDX index and parses its column at
            // index 2 as the version.
            if (setting.Find("ID:1", "Setting_ID_IDX"))
            {
                int.TryParse(setting.GetString(2), out version);
            }

            var filter = setting.ColumnName(1) + "='FileRevision'";

            if (setting.SetFilter(filter) && !setting.EndOfSet())
            {
                int.TryParse(setting.GetString(2), out revision);
            }

            setting.ClearFilter();
            setting.Close();
        }

        private FtmFileInfo GetFileInfo(VistaDBDatabase vista)
        {
            FtmFileInfo ffi = new FtmFileInfo();

            // Passing ffi.Version and ffi.Revision as out arguments writes them directly, which
            // the language allows only because they are fields, not properties.
            this.GetFileVersion(vista, out ffi.Version, out ffi.Revision);

            // Person stays open after counting because the home person lookup below reuses it; it
            // is closed only after that Find.
            VistaDBTable person = new VistaDBTable(vista, "Person");
            person.Open();

            ffi.PeopleCount = person.RowCount();

            VistaDBTable mediaDb = new VistaDBTable(vista, "MediaFile");
            mediaDb.Open();

            ffi.MediaCount = mediaDb.RowCount();
            mediaDb.Close();

            VistaDBTable setting = new VistaDBTable(vista, "Setting");
            setting.Open();

            var filter = setting.ColumnName(1) + "='HomePerson'";
            int id;

            // HomePersonName is set only when the HomePerson row exists, parses as an int and
            // matches a Person row; for example, the value "42" builds the key "ID:42" on
            // Person_ID_IDX, and any failure leaves the name as FtmFileInfo's constructor set it.
            if (setting.SetFilter(filter) && !setting.EndOfSet() && int.TryParse(setting.GetString(2), out id))
            {
                var pfilter = string.Format("ID:{0}", id);
                if (person.Find(pfilter, "Person_ID_IDX"))
                {
                    ffi.HomePersonName = person.GetString("Name");
                }
            }

            person.Close();
            setting.ClearFilter();
            setting.Close();

            return ffi;
        }

        public override IFtmFileDatabase CreateReadonlyFastStorageProvider(string filename, bool singleThreadMode = true)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Answers the same three questions by starting convert.exe with no window, and none of its
    /// overrides calls the base VistaDB code.
    /// </summary>
    public class DdaProviderFactoryWrapper : DdaProviderFactory
    {
        public override FileDescriptor GetFileDescriptor(string filename)
        {
            // The named block is created before the process starts so the name already exists when
            // convert.exe runs; it is read only after WaitForExit returns, and it is disposed when
            // the block ends.
            using (var mmf = MemoryMappedFile.CreateNew("ftmconvert", 256))
            {
                StringBuilder args = new StringBuilder();
                // The path goes inside double quotes so a path with spaces stays one argument,
                // e.g. /fd "Family Tree.ftm".
                args.AppendFormat("/fd \"{0}\"", filename);

                using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Application.StartupPath, "convert.exe"), args.ToString()) { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true }))
                {
                    process.WaitForExit();
                }

                using (var stream = mmf.CreateViewStream())
                {
                    BinaryReader reader = new BinaryReader(stream);

                    // Reads three consecutive 32-bit integers from offset 0 in the order version,
                    // revision, year, so the child process must write them in exactly that order.
                    int version = reader.ReadInt32();
                    int revision = reader.ReadInt32();
                    int year = reader.ReadInt32();

                    return new FileDescriptor(version, revision, year);
                }
            }
        }

        public override FtmFileInfo GetFileInfo(string filename)
        {
            using (var mmf = MemoryMappedFile.CreateNew("ftmconvertex", 1024))
            {
                StringBuilder args = new StringBuilder();
                args.Append("/fi \"");
                args.Append(filename);
                args.Append("\"");

                using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Application.StartupPath, "convert.exe"), args.ToString()) { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true }))
                {
                    process?.WaitForExit();
                }

                using (var stream = mmf.CreateViewStream())
                {
                    BinaryReader reader = new BinaryReader(stream);

                    // Object initializers run in textual order, so the reads follow this layout:
                    // Int32 version, Int32 revision, Int64 people count, Int64 media count, then a
                    // length-prefixed string as BinaryReader.ReadString expects.
                    return new FtmFileInfo()
                    {
                        Version = reader.ReadInt32(),
                        Revision = reader.ReadInt32(),
                        PeopleCount = reader.ReadInt64(),
                        MediaCount = reader.ReadInt64(),
                        HomePersonName = reader.ReadString()
                    };
                }
            }
        }

        public override Guid GetProjectID(string filename)
        {
            using (var mmf = MemoryMappedFile.CreateNew("ftmconvert", 256))
            {
                StringBuilder args = new StringBuilder();
                args.AppendFormat("/pid \"{0}\"", filename);

                using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Application.StartupPath, "convert.exe"), args.ToString()) { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true }))
                {
                    process.WaitForExit();
                }

                using (var stream = mmf.CreateViewStream())
                {
                    // The ID arrives as a length-prefixed string, and Guid.Parse throws
                    // FormatException if it is not a GUID, whereas the base method returns
                    // Guid.Empty.
                    return Guid.Parse(new BinaryReader(stream).ReadString());
                }
            }
        }
    }

    public static class VistaDBDatabaseExtensions
    {
        /// <summary>
        /// Trace: counter starts at 2 and Connect is tried with GetB(2). A VistaDBException whose
        /// message contains "176" drops counter to 1 and retries with GetB(1). A second failure, or
        /// any message without "176", is rethrown. The break ends the loop after the first Connect
        /// that does not throw, so its result, true or false, is returned.
        /// </summary>
        public static bool ConnectEx(this VistaDBDatabase db)
        {
            int counter = 2;

            db.Password = DbUtil.GetB(counter);
            db.Cypher = CypherType.None;

            bool connected = false;

            while (!connected)
            {
                try
                {
                    connected = db.Connect();
                    break;
                }
                catch (VistaDBException ex)
                {
                    if (counter == 1 || !ex.Message.Contains("176"))
                    {
                        throw;
                    }

                    db.Password = DbUtil.GetB(--counter);
                }
            }

            return connected;
        }
    }
}

using FTM.Data.DB.DDA;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace FTM.Data.DB.Convert
{
    /// <summary>
    /// The converter that DdaProviderFactoryWrapper starts: it answers /fd, /fi or /pid for a file
    /// through the map that the wrapper created, in the layout that the wrapper reads.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The base class answers; the wrapper would start this converter again.
            var factory = new DdaProviderFactory();

            using (var mmf = MemoryMappedFile.OpenExisting(args[0] == "/fi" ? "ftmconvertex" : "ftmconvert"))
            using (var stream = mmf.CreateViewStream())
            {
                BinaryWriter writer = new BinaryWriter(stream);

                switch (args[0])
                {
                    case "/fd":
                        FileDescriptor fd = factory.GetFileDescriptor(args[1]);
                        writer.Write(fd.Version);
                        writer.Write(fd.Revision);
                        writer.Write(fd.Year);
                        break;

                    case "/fi":
                        FtmFileInfo ffi = factory.GetFileInfo(args[1]);
                        writer.Write(ffi.Version);
                        writer.Write(ffi.Revision);
                        writer.Write(ffi.PeopleCount);
                        writer.Write(ffi.MediaCount);
                        // BinaryWriter cannot write null.
                        writer.Write(ffi.HomePersonName ?? string.Empty);
                        break;

                    case "/pid":
                        writer.Write(factory.GetProjectID(args[1]).ToString());
                        break;
                }

                writer.Flush();
            }
        }
    }
}

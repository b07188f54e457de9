/*
 * Runs convert.exe in this process once for each of its three options and reads the answer back
 * from the shared map. This checks the field order and types the wrapper expects: three Int32 for
 * /fd; two Int32, two Int64 and a length-prefixed string for /fi; one string for /pid.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using Xunit;

namespace FTM.Data.DB.Tests
{
    public class ConvertTests
    {
        /// <summary>
        /// Mono keeps named maps inside one process, so convert.exe runs in this one, with the
        /// map created by name as DdaProviderFactoryWrapper creates it.
        /// </summary>
        private static void Convert(string map, int size, string option, string path, Action<BinaryReader> check)
        {
            // The map must exist before the converter runs, because the converter opens it by
            // name. Disposing it after the check lets the next call create the same name again.
            using (var mmf = MemoryMappedFile.CreateNew(map, size))
            {
                AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "convert.exe"), new[] { option, path });

                using (var stream = mmf.CreateViewStream())
                {
                    check(new BinaryReader(stream));
                }
            }
        }

        [Fact]
        public void ConvertAnswersInTheWrappersLayout()
        {
            string path = DdaProviderFactoryTests.Write(DdaProviderFactoryTests.Tables);

            // /fd and /pid use the 256-byte map ftmconvert, while /fi uses ftmconvertex with 1024
            // bytes to hold its longer answer.
            Convert("ftmconvert", 256, "/fd", path, reader =>
            {
                Assert.Equal(20110914, reader.ReadInt32());
                Assert.Equal(7, reader.ReadInt32());
                Assert.Equal(0, reader.ReadInt32());
            });

            Convert("ftmconvertex", 1024, "/fi", path, reader =>
            {
                Assert.Equal(20110914, reader.ReadInt32());
                Assert.Equal(7, reader.ReadInt32());
                // PeopleCount and MediaCount are longs, so each takes eight bytes.
                Assert.Equal(2, reader.ReadInt64());
                Assert.Equal(1, reader.ReadInt64());
                Assert.Equal("Charles Babbage", reader.ReadString());
            });

            Convert("ftmconvert", 256, "/pid", path, reader =>
            {
                // The project ID is written as the Guid's text, not its 16 raw bytes.
                Assert.Equal(DdaProviderFactoryTests.ProjectId, reader.ReadString());
            });
        }
    }
}

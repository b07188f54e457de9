// Stands in for the VistaDB engine, which no package registry serves. Its file format is its own:
// the 18 signature bytes, then UTF-8 text: the password line, then one block per table, blocks
// separated by a blank line; a block's first line is the table name and its column names, then
// one row a line, all tab-separated.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VistaDB.Provider
{
    public class VistaDBDatabase
    {
        private static readonly byte[] Signature = { 04, 00, 03, 00, 00, 00, 00, 00, 00, 00, 04, 00, 00, 00, 00, 00, 00, 0x80 };

        private FileStream stream;

        public string DatabaseName { get; set; }

        public bool Exclusive { get; set; }

        public bool ReadOnly { get; set; }

        public string Password { get; set; }

        public CypherType Cypher { get; set; }

        /// <summary>
        /// The rows of each table by its name; the first row holds the column names.
        /// </summary>
        internal Dictionary<string, List<string[]>> Tables { get; private set; }

        /// <summary>
        /// Opens the file and keeps it open until Close.
        /// </summary>
        public bool Connect()
        {
            this.stream = new FileStream(this.DatabaseName, FileMode.Open, this.ReadOnly ? FileAccess.Read : FileAccess.ReadWrite, this.Exclusive ? FileShare.None : FileShare.ReadWrite);

            try
            {
                byte[] signature = new byte[Signature.Length];

                if (this.stream.Read(signature, 0, signature.Length) != signature.Length || !signature.SequenceEqual(Signature))
                {
                    throw new VistaDBException(1, "not a database: " + this.DatabaseName);
                }

                string[] lines = new StreamReader(this.stream, Encoding.UTF8).ReadToEnd().Replace("\r", "").Split('\n');

                if (lines[0] != this.Password)
                {
                    throw new VistaDBException(176, "wrong password");
                }

                this.Tables = new Dictionary<string, List<string[]>>();
                List<string[]> table = null;

                foreach (string line in lines.Skip(1))
                {
                    if (line.Length == 0)
                    {
                        table = null;
                    }
                    else if (table == null)
                    {
                        string[] header = line.Split('\t');
                        table = new List<string[]> { header.Skip(1).ToArray() };
                        this.Tables[header[0]] = table;
                    }
                    else
                    {
                        table.Add(line.Split('\t'));
                    }
                }

                return true;
            }
            catch
            {
                this.Close();
                throw;
            }
        }

        public void Close()
        {
            this.stream?.Dispose();
            this.stream = null;
        }
    }
}

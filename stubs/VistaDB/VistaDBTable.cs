// Stands in for the VistaDB engine, which no package registry serves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VistaDB.Provider
{
    public class VistaDBTable
    {
        private readonly VistaDBDatabase database;
        private readonly string tableName;
        private string[] columns;
        private List<string[]> rows;
        private List<string[]> set;
        private int current;

        public VistaDBTable(VistaDBDatabase database, string tableName)
        {
            this.database = database;
            this.tableName = tableName;
        }

        public void Open()
        {
            List<string[]> table;

            if (!this.database.Tables.TryGetValue(this.tableName, out table))
            {
                throw new VistaDBException(2, "no table " + this.tableName);
            }

            this.columns = table[0];
            this.rows = table.Skip(1).ToList();
            this.ClearFilter();
        }

        public void Close()
        {
            this.rows = this.set = null;
        }

        public long RowCount()
        {
            return this.rows.Count;
        }

        public string ColumnName(int n)
        {
            return this.columns[n];
        }

        /// <summary>
        /// Understands the form Column='value' and positions on the first matching row.
        /// </summary>
        public bool SetFilter(string expression)
        {
            string[] parts = expression.Split(new[] { '=' }, 2);
            int column = Array.IndexOf(this.columns, parts[0].Trim());

            if (column < 0)
            {
                return false;
            }

            string value = parts[1].Trim().Trim('\'');
            this.set = this.rows.Where(row => row[column] == value).ToList();
            this.current = 0;
            return true;
        }

        public void ClearFilter()
        {
            this.set = this.rows;
            this.current = 0;
        }

        public bool EndOfSet()
        {
            return this.current >= this.set.Count;
        }

        public string GetString(int n)
        {
            return this.set[this.current][n];
        }

        public string GetString(string column)
        {
            return this.GetString(Array.IndexOf(this.columns, column));
        }

        /// <summary>
        /// Understands the form Column:value and positions on the row, or past the end when none
        /// matches.
        /// </summary>
        public bool Find(string key, string indexName)
        {
            // The index name is ignored in this stub, which scans the current set row by row,
            // whereas VistaDB looks up the key through the named index.
            string[] parts = key.Split(new[] { ':' }, 2);
            int column = Array.IndexOf(this.columns, parts[0]);

            int found = this.set.FindIndex(row => row[column] == parts[1]);

            this.current = found < 0 ? this.set.Count : found;
            return found >= 0;
        }
    }
}

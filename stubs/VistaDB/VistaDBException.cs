// Stands in for the VistaDB engine, which no package registry serves.
using System;

namespace VistaDB
{
    public class VistaDBException : Exception
    {
        /// <summary>
        /// The message carries the error number: 176 is a wrong password. The other numbers are
        /// this stand-in's own.
        /// </summary>
        public VistaDBException(int errorNumber, string message)
            : base(string.Format("Error {0}: {1}", errorNumber, message))
        {
        }
    }
}

/*
 * Declares what a database backend supplies for a file given by path: a test that it can be
 * opened, creation of storage, data, analyzer and export providers, and three reads of header
 * facts.
 */
using FTM.Data.NextDB;
using System;

namespace FTM.Data.DB
{
    public abstract class DbProviderFactory
    {
        public abstract bool CanOpen(string filename);

        public abstract IFtmDatabaseNext CreateDataProvider(IFtmFileDatabase storage, bool open);

        public abstract IFtmFileDatabase CreateStorageProvider(string filename);

        public abstract IDbAnalyzer CreateAnalyzer(bool extended);

        public abstract IDataExportProvider CreateDataExportProvider(string filename);

        public abstract FileDescriptor GetFileDescriptor(string filename);

        public abstract FtmFileInfo GetFileInfo(string filename);

        public abstract Guid GetProjectID(string filename);

        /// <summary>
        /// The default is bound from the caller's static type, so a call through this base class
        /// passes true when the argument is omitted, whatever an override declares.
        /// </summary>
        public abstract IFtmFileDatabase CreateReadonlyFastStorageProvider(string filename, bool singleThreadMode = true);
    }
}

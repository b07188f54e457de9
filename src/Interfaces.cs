/*
 * Interfaces with no members, used only as the factory's return types.
 */
namespace FTM.Data.DB
{
    public interface IFtmFileDatabase
    {
    }

    public interface IDbAnalyzer
    {
    }

    public interface IDataExportProvider
    {
    }
}

namespace FTM.Data.NextDB
{
    public interface IFtmDatabaseNext
    {
    }
}

// Stands in for the VistaDB engine, which no package registry serves.
namespace VistaDB
{
    public enum CypherType
    {
        None
    }
}

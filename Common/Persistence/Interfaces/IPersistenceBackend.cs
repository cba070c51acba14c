/*
 * Makes transactions and query executors, with or without connection info; DatabaseExtension is
 * exposed alongside.
 */
namespace Common.Persistence.Interfaces
{
    public interface IPersistenceBackend
    {
        string DatabaseExtension { get; }
        ITransaction MakeTransaction(object connectionInfo);
        IQueryExecutor MakeQueryExecutor(object connectionInfo);
        ITransaction MakeTransaction();
        IQueryExecutor MakeQueryExecutor();
    }
}

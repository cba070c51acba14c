/*
 * A query executor with Execute and a foreign-key check switch.
 */
namespace Common.Persistence.Interfaces
{
    public interface ITransaction : IQueryExecutor
    {
        void DisableForeignKeyCheck();
        void Execute();
    }
}

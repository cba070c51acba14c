/*
 * Declares storage for theme participants as theme-user pairs. Delete takes an IQueryExecutor, and
 * DeleteAllForTheme takes an ITransaction.
 */
using System;
using System.Collections.Generic;

using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IParticipantsPersister
    {
        void Create(Guid themeUrn, Guid userUrn, DateTime createdAt, IQueryExecutor queryExecutor);

        /// <summary>
        /// Takes userUrn before themeUrn, the reverse of Create and GetMember. Both are Guid, so
        /// swapped arguments still compile.
        /// </summary>
        void Delete(Guid userUrn, Guid themeUrn, IQueryExecutor queryExecutor);

        void DeleteAllForTheme(Guid themeUrn, ITransaction transaction);

        IEnumerable<ParticipantStruct> GetAll(IQueryExecutor queryExecutor);

        List<ParticipantStruct> GetAllByTheme(Guid themeUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Filters by user and returns ParticipantStruct rows.
        /// </summary>
        List<ParticipantStruct> GetThemesByMember(Guid userUrn, IQueryExecutor queryExecutor);

        ParticipantStruct GetMember(Guid themeUrn, Guid userUrn, IQueryExecutor queryExecutor);
    }
}

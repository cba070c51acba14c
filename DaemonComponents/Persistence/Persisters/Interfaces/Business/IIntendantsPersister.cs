/*
 * Declares storage for intendant links between themes and users. Create and Delete take an
 * IQueryExecutor, while the theme-wide DeleteAllForTheme takes an ITransaction.
 */
using System;
using System.Collections.Generic;

using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IIntendantsPersister
    {
        void Create(Guid themeUrn, Guid intendantUrn, DateTime createdAt, IQueryExecutor queryExecutor);

        void Delete(Guid themeUrn, Guid intendantUrn, IQueryExecutor queryExecutor);

        void DeleteAllForTheme(Guid themeUrn, ITransaction transaction);

        IEnumerable<IntendantStruct> GetAll(IQueryExecutor queryExecutor);

        List<IntendantStruct> GetAllByTheme(Guid themeUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Looks up one link by theme and user.
        /// </summary>
        IntendantStruct GetIntendant(Guid themeUrn, Guid userUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Filters by intendant and returns IntendantStruct rows, not theme URNs.
        /// </summary>
        List<IntendantStruct> GetThemesByIntendant(Guid intendantUrn, IQueryExecutor queryExecutor);
    }
}

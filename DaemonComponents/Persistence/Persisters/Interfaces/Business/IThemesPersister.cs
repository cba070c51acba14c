/*
 * Declares storage for theme records. Each theme carries paired local and global timestamps,
 * creator and updater, an icon, a colour, a name, and URNs for a public and a private space. Reads
 * and the timestamp setters take an IQueryExecutor, while Create, Update, Delete and SetGlobalUrn
 * take an ITransaction.
 */
using Common.Persistence.Interfaces;
using System;
using System.Collections.Generic;
using Selbeto.Data.Enums;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IThemesPersister
    {
        /// <summary>
        /// Both space URNs are fixed at creation and do not appear in Update.
        /// </summary>
        void Create(Guid localUrn, Guid globalUrn, Guid createdBy, Guid updatedBy, DateTime localCreatedAt, DateTime globalCreatedAt, DateTime localUpdatedAt, DateTime globalUpdatedAt,
            Guid publicSpace, Guid privateSpace, string sha1, string base64, uint colour, string name, ITransaction transaction);

        /// <summary>
        /// Changes the updater, local time, name, colour and icon only.
        /// </summary>
        void Update(Guid localUrn, Guid updatedByUser, DateTime localUpdatedAt, string name, uint colour,
            string sha1, string base64, ITransaction transaction);

        void Delete(Guid localUrn, ITransaction transaction);

        void SetGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction);

        Guid GetGlobalUrn(Guid localUrn, IQueryExecutor queryExecutor);

        Guid GetLocalUrn(Guid globalUrn, IQueryExecutor queryExecutor);

        void SetGlobalCreatedAt(Guid localUrn, DateTime globalCreatedAt, IQueryExecutor queryExecutor);

        void SetGlobalUpdatedAt(Guid localUrn, DateTime globalUpdatedAt, IQueryExecutor queryExecutor);

        ThemeStruct Get(Guid themeLocalUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Looks a theme up by name instead of by URN.
        /// </summary>
        ThemeStruct GetByName(string name, IQueryExecutor queryExecutor);

        IEnumerable<ThemeStruct> GetAll(IQueryExecutor queryExecutor);

        /// <summary>
        /// Takes a user's local URN and returns theme URNs.
        /// </summary>
        List<Guid> GetRelatedThemesUrn(Guid userLocalUrn, IQueryExecutor queryExecutor);

        /// <summary>
        /// Chooses between the theme's spaces by ThemeSpaceVisibilityEnum and returns that space's
        /// local URN.
        /// </summary>
        Guid GetSpaceLocalUrn(Guid themeLocalUrn, ThemeSpaceVisibilityEnum visibility, IQueryExecutor queryExecutor);

        /// <summary>
        /// The reverse of GetSpaceLocalUrn, for many spaces at once.
        /// </summary>
        IEnumerable<Guid> GetThemeUrnsFromSpaces(IEnumerable<Guid> spaces, IQueryExecutor queryExecutor);

        /// <summary>
        /// Takes an IQueryExecutor, not an ITransaction.
        /// </summary>
        void RemoveSpaceReferences(Guid localUrn, IQueryExecutor queryExecutor);
    }
}

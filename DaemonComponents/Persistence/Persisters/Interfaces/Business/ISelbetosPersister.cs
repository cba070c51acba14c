/*
 * Declares storage for selbeto records. Create takes the full set of entity fields plus icon data,
 * a confidential flag, an origin local URN and a type. Update changes a narrower set of fields.
 * Each write here takes an ITransaction.
 */
using System;
using System.Collections.Generic;
using Selbeto.Data.Enums;

using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface ISelbetosPersister
    {
        /// <summary>
        /// firstNameLang and creatorLangAtCreation are optional and default to LangEnum.en_US. The
        /// icon is passed as a sha1 and base64 pair.
        /// </summary>
        void Create(Guid localUrn, Guid globalUrn, DateTime localCreatedAt, DateTime globalCreatedAt, DateTime localUpdatedAt, DateTime globalUpdatedAt, Dictionary<LangEnum, string> names, Guid owner,
            PublishingStrategyEnum publishingStrategy, DateTime publishingStrategyLocalUpdatedAt, DateTime publishingStrategyGlobalUpdatedAt,
            Dictionary<string, object> visualProperties, string sha1, string base64, bool confidential, Guid originLocalUrn, EntityTypeEnum type, ITransaction transaction, LangEnum firstNameLang = LangEnum.en_US, LangEnum creatorLangAtCreation = LangEnum.en_US);

        void Delete(Guid localUrn, ITransaction transaction);

        /// <summary>
        /// Owner, publishing strategy, origin and type are absent, so they cannot change through
        /// this method. firstNameLang is required here, although Create makes it optional.
        /// </summary>
        void Update(Guid localUrn, DateTime localUpdatedAt, DateTime globalUpdatedAt,
            LangEnum firstNameLang, Dictionary<string, object> visualProperties, Dictionary<LangEnum,
            string> names, bool confidential, string sha1, string base64, ITransaction transaction);

        void SetGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction);

        /// <summary>
        /// GetAll returns a materialised List.
        /// </summary>
        List<SelbetoStruct> GetAll(IQueryExecutor queryExecutor);

        SelbetoStruct Get(Guid localUrn, IQueryExecutor queryExecutor);
    }
}

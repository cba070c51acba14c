/*
 * Declares how containers are created, updated, deleted and looked up. A container record carries
 * paired local and global timestamps, names keyed by LangEnum, an owner, a publishing strategy,
 * visual properties, a layout type and a space visibility. Writes take an ITransaction and reads
 * take an IQueryExecutor.
 */
using System;
using System.Collections.Generic;
using Selbeto.Data.Enums;

using Common.Persistence.Interfaces;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IContainersPersister
    {
        /// <summary>
        /// firstNameLang and creatorLangAtCreation are optional and both default to LangEnum.en_US,
        /// so a caller that omits them records en_US.
        /// </summary>
        void Create(Guid localUrn, Guid globalUrn, DateTime localCreatedAt, DateTime globalCreatedAt, DateTime localUpdatedAt,
            DateTime globalUpdatedAt, Dictionary<LangEnum, string> names, Guid owner, PublishingStrategyEnum publishingStrategy,
            DateTime publishingStrategyLocalUpdatedAt, DateTime publishingStrategyGlobalUpdatedAt, Dictionary<string, object> visualProperties,
            ContainerLayoutTypeEnum layoutType, ThemeSpaceVisibilityEnum spaceVisibility, ITransaction transaction, LangEnum firstNameLang = LangEnum.en_US, LangEnum creatorLangAtCreation = LangEnum.en_US);

        void Delete(Guid localUrn, ITransaction transaction);

        /// <summary>
        /// Takes the same arguments as Create, plus an EntityTypeEnum type placed between
        /// visualProperties and layoutType; Create has no type parameter.
        /// </summary>
        void Update(Guid localUrn, Guid globalUrn, DateTime localCreatedAt, DateTime globalCreatedAt, DateTime localUpdatedAt,
            DateTime globalUpdatedAt, Dictionary<LangEnum, string> names, Guid owner, PublishingStrategyEnum publishingStrategy,
            DateTime publishingStrategyLocalUpdatedAt, DateTime publishingStrategyGlobalUpdatedAt, Dictionary<string, object> visualProperties, EntityTypeEnum type,
            ContainerLayoutTypeEnum layoutType, ThemeSpaceVisibilityEnum spaceVisibility, ITransaction transaction, LangEnum firstNameLang = LangEnum.en_US, LangEnum creatorLangAtCreation = LangEnum.en_US);

        void SetGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction);

        IEnumerable<ContainerStruct> GetAll(IQueryExecutor queryExecutor);
        /// <summary>
        /// Looks containers up by the entity they host, not by the container's own URN.
        /// </summary>
        List<ContainerStruct> GetAllContainersWhereEntityIsHosted(Guid entityLocalUrn, IQueryExecutor queryExecutor);
        ContainerStruct Get(Guid localUrn, IQueryExecutor queryExecutor);
        /// <summary>
        /// GetGlobalUrn and GetLocalUrn translate between the two URN spaces in opposite
        /// directions.
        /// </summary>
        Guid GetGlobalUrn(Guid localUrn, IQueryExecutor queryExecutor);
        Guid GetLocalUrn(Guid globalUrn, IQueryExecutor queryExecutor);
   }
}

/*
 * Groups every business persister behind one object, together with the persistence backend and two
 * per-user database operations. ThemesRightsPersister has its type from the controllers namespace
 * through the DaemonControllers alias.
 */
using Common.Persistence.Interfaces;
using System;
using DaemonControllers = DaemonComponents.Controllers;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Business
{
    public interface IUserDataPersister
    {
        IParticipantsPersister ParticipantsPersister { get; }
        /// <summary>
        /// The alias is needed because IThemesRightsPersister lives under the controllers
        /// namespace, not the persister interfaces.
        /// </summary>
        DaemonControllers.Interfaces.IThemesRightsPersister ThemesRightsPersister { get; }
        IIntendantsPersister IntendantsPersister { get; }
        IThemesPersister ThemesPersister { get; }
        IContainersPersister ContainersPersister { get; }
        IEntitiesPersister EntitiesPersister { get; }
        IMePersister MePersister { get; }
        ISelbetosPersister SelbetosPersister { get; }
        IStructurePersister StructurePersister { get; }
        IUsersPersister UsersPersister { get; }
        IResourcesPersister ResourcesPersister { get; }
        IUrlPersister UrlPersister { get; }
        IFilePersister FilePersister { get; }
        IAssociationsPersister AssociationsPersister { get; }
        IGluPersister GluPersister { get; }

        IPersistenceBackend PersistenceBackend { get; }

        /// <summary>
        /// DeleteData and CreateDatabase each take a single URN.
        /// </summary>
        void DeleteData(Guid userUrn);
        void CreateDatabase(Guid urn);
    }
}

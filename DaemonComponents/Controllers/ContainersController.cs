/*
 * Reads every stored container through the user data persister and turns each into a container
 * serialization for init data. The persister and logger come from the entities controller base
 * class. Errors are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Files;
using Common.Logger;
using Common.Persistence.Interfaces;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;

namespace DaemonComponents.Controllers
{
    public class ContainersController : EntitiesController, IContainersController
    {
        public ContainersController(IDaemonParameters daemonParameters, IUserDataPersister userDataPersister, ILogger logger, FileManagement fileManagement) : base(daemonParameters, userDataPersister, logger, fileManagement)
        {
        }

        public List<ContainerSerialization> GetInitData(IQueryExecutor queryExecutor)
        {
            // Starts empty so that a failed read returns an empty list instead of null.
            List<ContainerSerialization> containerSerializations = new List<ContainerSerialization>();

            try
            {
                IEnumerable<ContainerStruct> containers = this.UserDataPersister.ContainersPersister.GetAll(queryExecutor);
                // Select is lazy, so ToList runs the persister query and the mapping inside the
                // try. That lets the catch handle errors from either one.
                containerSerializations = containers.Select(c =>
                {
                    ContainerSerialization containerSerialization = new ContainerSerialization
                    {
                        localUrn = c.LocalUrn,
                        owner = c.EntityStruct.Owner,
                        publishingStrategy = c.EntityStruct.PublishingStrategy,
                        themeSpaceVisibility = c.ThemeSpaceVisibility,
                        themeSpaceLayoutType = c.LayoutType
                    };

                    return containerSerialization;
                }).ToList();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so callers get the empty list.
                this.Logger.Log(LoggerMessageTypes.Exception, null, exception: ex);
            }

            return containerSerializations;
        }
    }
}

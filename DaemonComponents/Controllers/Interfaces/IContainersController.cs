/*
 * Returns container serializations for init data through a query executor that the caller
 * supplies, so one executor can serve several controllers.
 */
using System.Collections.Generic;
using Common.Persistence.Interfaces;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;

namespace DaemonComponents.Controllers.Interfaces
{
    public interface IContainersController
    {
        List<ContainerSerialization> GetInitData(IQueryExecutor queryExecutor);
    }
}

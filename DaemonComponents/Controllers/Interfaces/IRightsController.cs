/*
 * Returns rights serializations for init data through a query executor that the caller passes in.
 */
using System.Collections.Generic;
using Common.Persistence.Interfaces;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;

namespace DaemonComponents.Controllers.Interfaces
{
    public interface IRightsController
    {
        // Get
        List<RightsSerialization> GetInitData(IQueryExecutor queryExecutor);
    }
}

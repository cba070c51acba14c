/*
 * Returns user serializations for init data, given the urn passed as me, and a separate
 * MeSerialization; both read through a caller-supplied executor.
 */
using System;
using System.Collections.Generic;
using Common.Persistence.Interfaces;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;

namespace DaemonComponents.Controllers.Interfaces
{
    public interface IUsersController
    {
        List<UserSerialization> GetInitData(Guid me, IQueryExecutor queryExecutor);
        MeSerialization GetMeInitData(IQueryExecutor queryExecutor);
    }
}

using System;
using System.Collections.Generic;

namespace DaemonComponents.Controllers.Interfaces
{
    public interface IGetGlobalUrnController
    {
        // Specialized controllers (EntitiesController, ResourcesController, ThemesController) handle GetGlobalUrn methods
        // because they already have necessary SQL queries for both Urns at their disposal
        Guid GetGlobalUrn(Guid localUrn, Guid activeUserUrn);
        /// <summary>
        /// Each tuple pairs a local urn with its global urn, so callers can match the results to
        /// their input.
        /// </summary>
        List<Tuple<Guid, Guid>> GetLocalAndGlobalUrnList(List<Guid> localUrnList, Guid activeUserUrn);
    }
}

/*
 * Contract for resources. FindResources and RequestResource answer with a single LOCRES_DA body
 * and no SYNREQ_DS body. Classify and Update follow the application, SYNRES and BRCAST handler
 * pattern of IEntitiesController. Storage unit init data comes back as a string-to-string map.
 */
using System;
using Selbeto.Communication.Api.MessageBodies;
using System.Collections.Generic;

namespace DaemonComponents.Controllers.Interfaces
{
    public interface IResourcesController : IGetGlobalUrnController, IGetLocalUrnController
    {
        FindResources_LOCRES_DA FindResources(Guid activeUserUrn, FindResources_LOCREQ_AD messageBody);

        /// <summary>
        /// Unlike the entity handlers, these tuples carry three flags after the two bodies, so
        /// Item3 to Item5 are flags.
        /// </summary>
        Tuple<Classify_LOCRES_DA, Classify_SYNREQ_DS, bool, bool, bool>
            ClassifyFromApplication(Guid activeUserUrn, Classify_LOCREQ_AD messageBody);
        Tuple<Classify_SYNRES_DA, int> ClassifiedFromServer(Guid activeUserUrn, Classify_SYNRES_SD messageBody);
        Tuple<Classify_BRCAST_DA, int> ClassifyFromServer(Guid activeUserUrn, Classify_BRCAST_SD messageBody);

        RequestResource_LOCRES_DA RequestResource(Guid activeUserUrn, RequestResource_LOCREQ_AD messageBody);

        Tuple<UpdateResource_LOCRES_DA, UpdateResource_SYNREQ_DS, bool, bool, bool>
            UpdateFromApplication(Guid activeUserUrn, UpdateResource_LOCREQ_AD messageBody);
        Tuple<UpdateResource_SYNRES_DA, int> UpdatedFromServer(Guid activeUserUrn, UpdateResource_SYNRES_SD messageBody);
        Tuple<UpdateResource_BRCAST_DA, int> UpdateFromServer(Guid activeUserUrn, UpdateResource_BRCAST_SD messageBody);

        // StorageUnit related
        Dictionary<string, string> GetStorageUnitInitData(Guid activeUserUrn);
    }
}

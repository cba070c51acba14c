using Selbeto.Communication.Api.Common;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using System;
using System.Collections.Generic;
using Selbeto.Data.Enums;
using Selbeto.Communication.Api.Interfaces;

namespace Selbeto.Communication.Api.MessageBodies
{
    /// <summary>
    /// Local request that moves an entity. hostedEntityLayoutData holds integer coordinates whose
    /// keys depend on hostContainerLayoutType, for example x and y for freespace.
    /// </summary>
    [Serializable]
    public class UpdateLayoutData_LOCREQ_AD
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCREQ_AD situation;

        /// <summary>
        /// local urn is required
        /// </summary>
        /// <remarks>
        /// req. body.hostedEntity = Guid
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid hostedEntity;

        /// <summary>
        /// local urn is required
        /// </summary>
        /// <remarks>
        /// body.hostContainer = Guid
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid hostContainer;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// body.hostContainerLayoutType = ContainerLayoutTypeEnum
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredContainerLayoutTypeEnumConverter))]
        public ContainerLayoutTypeEnum hostContainerLayoutType;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.hostedEntityLayoutData = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, int> hostedEntityLayoutData;
    }

    /// <summary>
    /// Local response that only changes the situation type.
    /// </summary>
    [Serializable]
    public class UpdateLayoutData_LOCRES_DA : UpdateLayoutData_LOCREQ_AD
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCRES_DA situation;
    }

    /// <summary>
    /// Sync request for a layout change; both the entity and the container may still be local.
    /// </summary>
    [Serializable]
    public class UpdateLayoutData_SYNREQ_DS : UpdateLayoutData_LOCRES_DA, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNREQ_DS situation;

        #region IEntitiesMissingGlobalUrns
        /// <summary>
        /// Container first, then entity; this order is the reverse of the order in which Fix
        /// replaces them.
        /// </summary>
        public IEnumerable<Guid> GetEntitiesMissingGlobalUrns()
        {
            return new List<Guid> { hostContainer, hostedEntity };
        }

        /// <summary>
        /// call this function when the server answer arrives
        /// </summary>
        /// <param name="localAndGlobalUrns"></param>
        /// <returns>true if the urns were all found in the container provided, false if not </returns>
        public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // Both keys are checked before any change.
            if (!localAndGlobalUrns.ContainsKey(hostedEntity) || !localAndGlobalUrns.ContainsKey(hostContainer))
                return false;

            // Both must have been issued before either is replaced.
            if (localAndGlobalUrns[hostedEntity] == Guid.Empty || localAndGlobalUrns[hostContainer] == Guid.Empty)
                return false;
            hostedEntity = localAndGlobalUrns[hostedEntity];
            hostContainer = localAndGlobalUrns[hostContainer];
            // True when both urns are global.
            return true;
        }
        #endregion IEntitiesMissingGlobalUrns

        #region IThemesMissingGlobalUrns
        /// <summary>
        /// Only the situation theme is reported.
        /// </summary>
        public IEnumerable<Guid> GetThemesMissingGlobalUrns()
        {
            return new List<Guid> { situation.inTheme };
        }

        /// <summary>
        /// call this function when the server answer arrives
        /// </summary>
        /// <param name="localAndGlobalUrns"></param>
        /// <returns>true if the urns were all found in the container provided, false if not </returns>
        public bool FixThemesMissingGlobalUrns(Dictionary<Guid, Guid> localAndGlobalUrns)
        {
            // A missing key leaves inTheme local.
            if (!localAndGlobalUrns.ContainsKey(situation.inTheme))
                return false;

            // An empty mapping counts as not issued.
            if (localAndGlobalUrns[situation.inTheme] != Guid.Empty)
                situation.inTheme = localAndGlobalUrns[situation.inTheme];
            else
                return false;

            return true;
        }
        #endregion IThemeMissingGlobalUrns
    }

    /// <summary>
    /// Server answer to a layout sync. The layout data is only in the DA subclass, not in this SD
    /// form.
    /// </summary>
    public class UpdateLayoutData_SYNRES_SD
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_SD situation;

        /// <summary>
        /// local urn is required
        /// </summary>
        /// <remarks>
        /// req. body.hostedEntity = Guid
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid hostedEntity;

        /// <summary>
        /// local urn is required
        /// </summary>
        /// <remarks>
        /// req. body.hostContainer = Guid
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid hostContainer;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// body.hostContainerLayoutType = ContainerLayoutTypeEnum
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredContainerLayoutTypeEnumConverter))]
        public ContainerLayoutTypeEnum hostContainerLayoutType;
    }

    /// <summary>
    /// Adds the layout data on the DA side.
    /// </summary>
    public class UpdateLayoutData_SYNRES_DA : UpdateLayoutData_SYNRES_SD
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_SYNRES_DA situation;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.hostedEntityLayoutData = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, int> hostedEntityLayoutData;
    }

    /// <summary>
    /// Layout broadcast: it changes only the situation type and keeps all the request fields.
    /// </summary>
    public class UpdateLayoutData_BRCAST_SD : UpdateLayoutData_LOCRES_DA
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_SD situation;
    }

    /// <summary>
    /// Derives from the SD broadcast, not from LOCRES, and hides its situation again.
    /// </summary>
    public class UpdateLayoutData_BRCAST_DA : UpdateLayoutData_BRCAST_SD
    {
        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// req. body.situation = ...
        /// </remarks>      
        [JsonProperty(Required = Required.Always)]
        public Situation_BRCAST_DA situation;
    }
}

/*
 * Defines the JSON body that asks to change one entity's publishing strategy: a situation, the
 * entity's local urn, the new strategy and a structure naming the host container. MakeTestData
 * fills every field from its arguments for tests.
 */
using Selbeto.Communication.Api.Common;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;
using System;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    /// <summary>
    /// Every field is Required.Always, so Newtonsoft.Json rejects a body where any of the four is
    /// missing or null when it deserializes.
    /// </summary>
    [Serializable]
    public class UpdateEntityPublishingStrategy_LOCREQ_AD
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
        /// body.entity = Guid
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entity;

        /// <remarks>
        /// body.publishingStrategy = PublishingStrategyEnum
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredPublishingStrategyEnumConverter))]
        public PublishingStrategyEnum publishingStrategy;

        /// <summary>
        /// all members are required
        /// </summary>
        /// <remarks>
        /// body.structure = ...
        /// </remarks>
        [JsonProperty(Required = Required.Always)]
        public Structure structure;

        /// <summary>
        /// Each argument goes straight into one field: publicSpaceUrn becomes
        /// structure.hostContainer and inThemeUrn becomes situation.inTheme.
        /// </summary>
        public static UpdateEntityPublishingStrategy_LOCREQ_AD MakeTestData(Guid selbetoLocalUrn, PublishingStrategyEnum publishingStrategy, Guid publicSpaceUrn, Guid inThemeUrn)
        {
            // Only inTheme is set on situation, so its other members keep their default values.
            return new UpdateEntityPublishingStrategy_LOCREQ_AD()
            {
                entity = selbetoLocalUrn,
                publishingStrategy = publishingStrategy,
                structure = new Structure()
                {
                    hostContainer = publicSpaceUrn
                },
                situation = new Situation_LOCREQ_AD()
                {
                    inTheme = inThemeUrn
                }
            };
        }

        /// <summary>
        /// This nested Structure is its own type, separate from the Structure classes in other
        /// message bodies, so changing it affects only this message.
        /// </summary>
        [Serializable]
        public class Structure
        {
            /// <summary>
            /// local urn is required
            /// </summary>
            /// <remarks>
            /// body.structure.hostContainer = Guid
            /// </remarks>
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid hostContainer;
        }
    }
}

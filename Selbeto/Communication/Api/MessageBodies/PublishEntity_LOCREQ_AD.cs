/*
 * Describes a request to publish a local entity under a chosen strategy, placed in a host
 * container; all four fields are required when deserializing. A static helper builds a filled-in
 * instance for tests.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class PublishEntity_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCREQ_AD situation;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid entity;
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredPublishingStrategyEnumConverter))]
        public PublishingStrategyEnum publishingStrategy;
        [JsonProperty(Required = Required.Always)]
        public CreateSelbeto_LOCREQ_AD.Structure structure;

        /// <summary>
        /// publicSpaceUrn becomes the host container and inThemeUrn the situation's theme; the
        /// layout is always freespace at x 32, y 31, whatever the inputs.
        /// </summary>
        public static PublishEntity_LOCREQ_AD MakeTestData(Guid selbetoLocalUrn, PublishingStrategyEnum publishingStrategy, Guid publicSpaceUrn, Guid inThemeUrn)
        {
            var e = new PublishEntity_LOCREQ_AD();
            e.entity = selbetoLocalUrn;
            e.publishingStrategy = publishingStrategy;
            e.situation = new Situation_LOCREQ_AD { inTheme = inThemeUrn };
            e.structure = new CreateSelbeto_LOCREQ_AD.Structure {
                hostContainer = publicSpaceUrn,
                hostContainerLayoutType = ContainerLayoutTypeEnum.freespace,
                hostedEntityLayoutData =
                    new Dictionary<string, int> { { "x", 32 }, { "y", 31 } }
            };
            return e;
        }
    }
}

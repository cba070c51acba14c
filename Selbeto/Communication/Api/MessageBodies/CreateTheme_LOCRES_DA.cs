/*
 * Theme creation body from CreateTheme_LOCREQ_AD with a local theme urn and two required
 * containers keyed by local urns. MakeTestData fills the local urns, the user and a UTC timestamp,
 * and copies name and colour only when they are given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Newtonsoft.Json;

using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class CreateTheme_LOCRES_DA : CreateTheme_LOCREQ_AD
    {
        /// <summary>
        /// Hides the base situation field; MakeTestData sets only this one, so the inherited
        /// situation field stays null.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public new Situation_LOCRES_DA situation;

        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid localUrn;
        
        [JsonProperty(Required = Required.Always)]
        public Container publicSpace;

        /// <summary>
        /// Required here, unlike privateSpace in CreateTheme_BRCAST_SD, which is optional.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Container privateSpace;


        /// <summary>
        /// Empty Guid arguments are replaced with fresh Guids.
        /// </summary>
        public static CreateTheme_LOCRES_DA MakeTestData(Guid userUrn = default(Guid), Guid themeLocalUrn = default(Guid), Guid publicSpaceLocalUrn = default(Guid), Guid privateSpaceLocalUrn = default(Guid), string name=null, uint colour=0)
        {
            // Each container gets only its localUrn, so themeSpaceLayoutType stays at the enum's
            // zero value and names and visualProperties stay null. byUser is a fresh Guid when
            // userUrn is empty, so two calls without arguments name different users.
            var res = new CreateTheme_LOCRES_DA()
            {
                localUrn = themeLocalUrn == Guid.Empty ? Guid.NewGuid() : themeLocalUrn,
                publicSpace = new Container()
                {
                    localUrn = publicSpaceLocalUrn == Guid.Empty ? Guid.NewGuid() : publicSpaceLocalUrn
                },
                privateSpace = new Container()
                {
                    localUrn = privateSpaceLocalUrn == Guid.Empty ? Guid.NewGuid() : privateSpaceLocalUrn
                },
                situation = new Situation_LOCRES_DA
                {
                    byUser = userUrn == Guid.Empty ? Guid.NewGuid() : userUrn,
                    localDateTime = DateTime.UtcNow
                }
            };

            // Example: a name of "" or null leaves name null, and a colour of 0 leaves colour at
            // 0, because nothing here sets a nonzero default.
            if (!string.IsNullOrEmpty(name))
                res.name = name;

            if (colour != 0)
                res.colour = colour;
 
            return res;
        }


        /// <summary>
        /// A separate type from CreateTheme_BRCAST_SD.Container: it carries localUrn where that one
        /// carries urn, and the remaining fields are the same.
        /// </summary>
        [Serializable]
        public class Container
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid localUrn;

            [JsonProperty(Required = Required.Always)]
            [DefaultValue(ContainerLayoutTypeEnum.Uninitialized)]
            [JsonConverter(typeof(RequiredContainerLayoutTypeEnumConverter))]
            public ContainerLayoutTypeEnum themeSpaceLayoutType;

            [JsonProperty(Required = Required.Default)]
            [JsonConverter(typeof(LangEnumConverter))]
            public LangEnum creatorLangAtCreation;

            [JsonProperty(Required = Required.Default)]
            [JsonConverter(typeof(LangEnumConverter))]
            public LangEnum firstNameLang;

            [JsonProperty(Required = Required.Default)]
            public Dictionary<LangEnum, string> names;

            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, object> visualProperties;
        }
    }
}

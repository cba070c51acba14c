/*
 * Base create-selbeto body that CreateSelbeto_BRCAST_SD, CreateSelbeto_LOCRES_DA and
 * CreateSelbeto_SYNREQ_DS derive from, hiding its fields with narrower types. Its Selbeto part
 * holds descriptive data that may all be absent, while its Structure part places the selbeto in a
 * host container and must be complete. MakeTestData builds a fully populated instance.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
	/// <summary>
	/// Local create request for a selbeto; situation, selbeto and structure must all be present
	/// in the JSON.
	/// </summary>
	[Serializable]
	public class CreateSelbeto_LOCREQ_AD
    {
        [JsonProperty(Required = Required.Always)]
        public Situation_LOCREQ_AD situation;
        [JsonProperty(Required = Required.Always)]
        public Selbeto selbeto;
        [JsonProperty(Required = Required.Always)]
        public Structure structure;

        /// <summary>
        /// Every field is Required.Default, so absent properties keep their defaults: null
        /// dictionaries, false for confidential and Guid.Empty for origin. names is keyed by
        /// LangEnum, and firstNameLang is read through LangEnumConverter.
        /// </summary>
        [Serializable]
        public class Selbeto
        {
            [JsonProperty(Required = Required.Default)]
            public Dictionary<LangEnum, string> names;
            [JsonProperty(Required = Required.Default)]
            [JsonConverter( typeof( LangEnumConverter ) )]
            public LangEnum firstNameLang;
            [JsonProperty(Required = Required.Default)]
            public Dictionary<string, object> visualProperties;
            [JsonProperty(Required = Required.Default)]
            public bool confidential;
            [JsonProperty(Required = Required.Default)]
            public string  icon;
            [JsonProperty( Required = Required.Default )]
            [JsonConverter( typeof( OptionalGuidConverter ) )]
            public Guid origin;
        }

        /// <summary>
        /// All three fields are required. hostContainerLayoutType goes through
        /// RequiredContainerLayoutTypeEnumConverter, and hostedEntityLayoutData maps layout keys to
        /// integers, such as x and y in MakeTestData.
        /// </summary>
        [Serializable]
        public class Structure
        {
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredGuidConverter))]
            public Guid hostContainer;
            [JsonProperty(Required = Required.Always)]
            [JsonConverter(typeof(RequiredContainerLayoutTypeEnumConverter))]
            public ContainerLayoutTypeEnum hostContainerLayoutType;
            [JsonProperty(Required = Required.Always)]
            public Dictionary<string, int> hostedEntityLayoutData;
        }

        /// <summary>
        /// Returns a request placed in hostContainer and situated in inThemeUrn, with one fr_FR
        /// name, no visual properties, origin Guid.Empty and a freespace layout at x 32, y 31.
        /// </summary>
        public static CreateSelbeto_LOCREQ_AD MakeTestData(Guid hostContainer, Guid localUser, Guid inThemeUrn)
        {
            return new CreateSelbeto_LOCREQ_AD()
            {
                selbeto = new Selbeto() //Creating Data Request Selbeto
                {
                    confidential = false,
                    firstNameLang = LangEnum.fr_FR,
                    icon = "",
                    names = new Dictionary<LangEnum, string>() { { LangEnum.fr_FR, "fr" } },
                    origin = Guid.Empty,
                    visualProperties = null
                },
                situation = new Situation_LOCREQ_AD() { inTheme = inThemeUrn },
                structure = new Structure()
                {
                    hostContainer = hostContainer,
                    hostContainerLayoutType = ContainerLayoutTypeEnum.freespace,
                    hostedEntityLayoutData = new Dictionary<string, int>
                                             {
                                                 { "x", 32 },
                                                 { "y", 31 }
                                             }
                }
            };
        }
    }
}

/*
 * Defines the JSON bodies for the authentication, synchronization, inbox and full-snapshot
 * messages. Newtonsoft.Json enforces each field's Required setting, so a body missing an Always
 * field fails as a whole. The snapshot class collects required lists of every entity kind plus
 * lastMessageId. It also nests the container, selbeto and resource shapes, which identify records
 * by urn rather than localUrn.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Selbeto.Data.Enums;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
	//============================================================================================

	public class DS_AuthenticationGet : AbstractActiveUserMessageBody 
	{
		/// <summary>
		/// A password is required. The access token is optional and stays null when absent.
		/// </summary>
		[ JsonProperty( Required = Required.Always ) ]
		public string password;


		[ JsonProperty( Required = Required.Default ) ]
		public string accessToken;
	}


	//============================================================================================

	public class SD_Authentication : AbstractActiveUserMessageBody
	{
		/// <summary>
		/// urn is required, but unlike the snapshot types it uses plain Guid handling without a
		/// converter.
		/// </summary>
		[ JsonProperty( Required = Required.Always ) ]
		public Guid urn;


		[ JsonProperty( Required = Required.Always ) ]
		public string password;


		/// <summary>
		/// Optional; null when the key is absent.
		/// </summary>
		[ JsonProperty( Required = Required.Default ) ]
		public string accessToken;
	}


	//============================================================================================

	public class SD_AuthenticationFailed
	{
		/// <summary>
		/// Both email and the numeric failure code must be present for the body to deserialize.
		/// </summary>
		[ JsonProperty( Required = Required.Always ) ]
		public string email;


		[ JsonProperty( Required = Required.Always ) ]
		public int code;
	}


	//============================================================================================

	public class DS_Synchronization
	{
		// Last message id
		[ JsonProperty( Required = Required.Default ) ]
		public int lastMessageId;
	}


	//============================================================================================

	public class SD_Inbox
	{
		// Inbox
		[ JsonProperty( Required = Required.Always ) ]
		public List<InboxMessage> inbox;


		/// <summary>
		/// Because message is typed object, Json.NET reads it as a JSON token tree instead of a
		/// concrete class. A concrete type must therefore be chosen after deserialization, and
		/// messageType travels beside it for that.
		/// </summary>
		public class InboxMessage
		{
			// Message
			[ JsonProperty( Required = Required.Always ) ]
			public object message;


			// Message type
			[ JsonProperty( Required = Required.Always ) ]
			public string messageType;
		}
	}


	//============================================================================================

	public class SD_FullServerSnapshotDeserialization
	{
		/// <summary>
		/// Every list here is Always-required. An empty list passes, but a missing or null one
		/// rejects the whole snapshot, lastMessageId included.
		/// </summary>
		[ JsonProperty( Required = Required.Always ) ]
		public MeDeserialization me;


		// Users
		[ JsonProperty( Required = Required.Always ) ]
		public List<UserDeserialization> users;


		// Themes
		[ JsonProperty( Required = Required.Always ) ]
		public List<ThemeDeserialization> themes;


		// Participants
		[ JsonProperty( Required = Required.Always ) ]
		public List<Participant> participants;


		// Intendants
		[ JsonProperty( Required = Required.Always ) ]
		public List<Intendant> intendants;


		// Containers
		[ JsonProperty( Required = Required.Always ) ]
		public List<ContainerDeserialization> containers;


		// Selbetos
		[ JsonProperty( Required = Required.Always ) ]
		public List<SelbetoDeserialization> selbetos;


		// Rights
		[ JsonProperty( Required = Required.Always ) ]
		public List<RightsDeserialization> rights;


		// Structures
		[ JsonProperty( Required = Required.Always ) ]
		public List<StructureDeserialization> structures;


		// Resources
		[ JsonProperty( Required = Required.Always ) ]
		public List<ResourceWithAssociations> resources;


		// Last message id
		[ JsonProperty( Required = Required.Always ) ]
		public int lastMessageId;


		/// <summary>
		/// Has the same four required container fields as the initial-data container, but keyed by
		/// urn and with creation and update timestamps added.
		/// </summary>
		public class ContainerDeserialization
		{
			[ JsonProperty( Required = Required.Always ) ]
			[ JsonConverter( typeof( RequiredGuidConverter ) ) ]
			public Guid urn;


			[ JsonProperty( Required = Required.Always ) ]
			[ DefaultValue( ThemeSpaceVisibilityEnum.Uninitialized ) ]
			[ JsonConverter( typeof( RequiredThemeSpaceVisibilityEnumConverter ) ) ]
			public ThemeSpaceVisibilityEnum themeSpaceVisibility;


			[ JsonProperty( Required = Required.Always ) ]
			[ DefaultValue( ContainerLayoutTypeEnum.Uninitialized ) ]
			[ JsonConverter( typeof( RequiredContainerLayoutTypeEnumConverter ) ) ]
			public ContainerLayoutTypeEnum themeSpaceLayoutType;


			[ JsonProperty( Required = Required.Always ) ]
			[ JsonConverter( typeof( RequiredGuidConverter ) ) ]
			public Guid owner;


			[ JsonProperty( Required = Required.Always ) ]
			[ DefaultValue( PublishingStrategyEnum.Uninitialized ) ]
			[ JsonConverter( typeof( RequiredPublishingStrategyEnumConverter ) ) ]
			public PublishingStrategyEnum publishingStrategy;


			/// <summary>
			/// Optional; an absent key leaves DateTime.MinValue.
			/// </summary>
			[ JsonProperty( Required = Required.Default ) ]
			[ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]


			public DateTime localCreatedAt;


			/// <summary>
			/// Unlike the other timestamps, globalCreatedAt is required and goes through
			/// RequiredDateTimeConverter.
			/// </summary>
			[ JsonProperty( Required = Required.Always ) ]
			[ JsonConverter( typeof( RequiredDateTimeConverter ) ) ]
			public DateTime globalCreatedAt;


			[ JsonProperty( Required = Required.Default ) ]
			[ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
			public DateTime localUpdatedAt;


			[ JsonProperty( Required = Required.Default ) ]
			[ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
			public DateTime globalUpdatedAt;


			/// <summary>
			/// JsonIgnore keeps this field and the next one out of JSON both ways. After
			/// deserialization they hold DateTime.MinValue until code assigns them.
			/// </summary>
			[ JsonIgnore ]
			public DateTime publishingStrategyLocalUpdatedAt;


			[ JsonIgnore ]
			public DateTime publishingStrategyGlobalUpdatedAt;


			[ JsonProperty( Required = Required.Default ) ]
			[ JsonConverter( typeof( LangEnumConverter ) ) ]
			public LangEnum creatorLangAtCreation;


			[ JsonProperty( Required = Required.Default ) ]
			[ JsonConverter( typeof( LangEnumConverter ) ) ]
			public LangEnum firstNameLang;


			/// <summary>
			/// Dictionary keys arrive as JSON property names, so each one must map to a LangEnum
			/// value for reading to succeed.
			/// </summary>
			[ JsonProperty( Required = Required.Default ) ]
			public Dictionary<LangEnum, string> names;


			[ JsonProperty( Required = Required.Default ) ]
			public Dictionary<string, object> visualProperties;


			/// <summary>
			/// Never read from or written to JSON; null until code sets it.
			/// </summary>
			[ JsonIgnore ]
			public String iconSha1;
		}


		// Selbeto
		public class SelbetoDeserialization: AbstractSynchroSelbetoDeserialization
		{
			/// <summary>
			/// Adds a required urn to the shared selbeto fields. iconSha1 is excluded from JSON,
			/// like the container's.
			/// </summary>
			[ JsonProperty( Required = Required.Always ) ]
			[ JsonConverter( typeof( RequiredGuidConverter ) ) ]
			public Guid urn;


			[ JsonIgnore ]
			public String iconSha1;
		}


		// Resource
		public class ResourceWithAssociations
		{
			[ JsonProperty( Required = Required.Always ) ]
			[ JsonConverter( typeof( RequiredGuidConverter ) ) ]
			public Guid urn;


			/// <summary>
			/// accessor is optional here, whereas FindResources_LOCRES_DA.Resource requires it. A
			/// missing accessor stays null.
			/// </summary>
			[ JsonProperty( Required = Required.Default ) ]
			public string accessor;


			[ JsonProperty( Required = Required.Always ) ]
			[ JsonConverter( typeof( RequiredResourceTypeEnumConverter ) ) ]
			public ResourceTypeEnum type;


			[ JsonProperty( Required = Required.Default ) ]
			public Dictionary<string, string> storageUnits;


			[ JsonProperty( Required = Required.Default ) ]
			public string title;


			// Associations
			[ JsonProperty( Required = Required.Always ) ]
			public List<Association> associations;


			[ OnDeserialized ]
			internal void OnDeserializedMethod( StreamingContext context )
			{
			}


			public class Association
			{
				[ JsonProperty( Required = Required.Always ) ]
				[ JsonConverter( typeof( RequiredGuidConverter ) ) ]
				public Guid selbeto;


				/// <summary>
				/// Each association needs its selbeto, its creator and its global creation date.
				/// inTheme and localLastCreatedAt may be absent, which leaves Guid.Empty and
				/// DateTime.MinValue.
				/// </summary>
				[ JsonProperty( Required = Required.Always ) ]
				[ JsonConverter( typeof( RequiredGuidConverter ) ) ]
				public Guid createdByUser;


				[ JsonProperty( Required = Required.Always ) ]
				[ JsonConverter( typeof( RequiredDateTimeConverter ) ) ]
				public DateTime globalLastCreatedAt;


				[ JsonProperty( Required = Required.Default ) ]
				[ JsonConverter( typeof( OptionalGuidConverter ) ) ]
				public Guid inTheme;


				[ JsonProperty( Required = Required.Default ) ]
				[ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
				public DateTime localLastCreatedAt;
			}
		}

	}
}

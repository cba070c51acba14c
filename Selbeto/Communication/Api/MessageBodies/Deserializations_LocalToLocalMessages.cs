/*
 * Defines the JSON message bodies that Newtonsoft.Json reads and writes for theme deletion,
 * resource search, active-user, parameter, online/offline, synchronization-info and initial-data
 * messages. Each body is a class of public fields. The Required setting on each field decides what
 * the serializer enforces: Always means the key must be present with a non-null value, AllowNull
 * means the key must be present but may be null, and Default lets the key be absent, which leaves
 * the field at its initializer. Responses often derive from requests so they carry the same
 * fields, and nested classes describe list elements. Empty classes stand for messages without
 * payload.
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
	/// <summary>
	/// Deserialization fails unless both situation and themeLocalUrn are present and non-null.
	/// </summary>
	public class DeleteTheme_SYNRES_SD
	{
		[ JsonProperty( Required = Required.Always ) ]
		public Situation_SYNRES_SD situation;

		/// <summary>
		/// themeLocalUrn uses Json.NET's plain Guid handling, unlike most Guid fields in these
		/// bodies, which name a RequiredGuidConverter or OptionalGuidConverter.
		/// </summary>
		[ JsonProperty( Required = Required.Always ) ]
		public Guid themeLocalUrn;
	}


	/// <summary>
	/// Carries only the situation; unlike the SD variant it names no theme.
	/// </summary>
	public class DeleteTheme_SYNRES_DA
	{
		[ JsonProperty( Required = Required.Always ) ]
		public Situation_SYNRES_DA situation;               
	}


	/// <summary>
	/// Inherits every field of DeleteTheme_LOCRES_DA and adds a required situation of its own type.
	/// The BRCAST_DA class below has the same shape with a different situation type.
	/// </summary>
	public class DeleteTheme_BRCAST_SD : DeleteTheme_LOCRES_DA
	{
		[ JsonProperty( Required = Required.Always ) ]
		public Situation_BRCAST_SD situation;
	}


	public class DeleteTheme_BRCAST_DA : DeleteTheme_LOCRES_DA
	{
		[ JsonProperty( Required = Required.Always ) ]
		public Situation_BRCAST_DA situation;                
	}


	/// <summary>
	/// All filters are optional except authorFilter, whose key must appear even if its value is
	/// null. Lists whose keys are absent stay null rather than empty, so readers have to test for
	/// null.
	/// </summary>
	public class FindResources_LOCREQ_AD
	{
		// LogicalOperator
		[JsonProperty( PropertyName = "operator", Required = Required.Default )]
		[DefaultValue( LogicalOperatorEnum.Uninitialized )]
		[JsonConverter( typeof( LogicalOperatorEnumConverter ) )]
		public LogicalOperatorEnum logicalOperator;
		/// <summary>
		/// Json.NET looks for a method named ShouldSerialize followed by the exact member name
		/// before writing that member. Here logicalOperator is left out of the output while it is
		/// still Uninitialized. Renaming the field without renaming this method would silently drop
		/// the check and always write it.
		/// </summary>
		public bool ShouldSerializelogicalOperator() { return logicalOperator != LogicalOperatorEnum.Uninitialized ; }


        // AssociationAuthorFilter
        [JsonProperty( Required = Required.AllowNull )]
		[JsonConverter( typeof( OptionalAssociationAuthorFilterEnumConverter ) )]
		public AssociationAuthorFilterEnum authorFilter;


		// Selbetos
		[JsonProperty( Required = Required.Default )]        
		public List<Guid> selbetos;


		// InThemes
		[JsonProperty( Required = Required.Default )]
		public List<Guid> inThemes;                              
	}


	/// <summary>
	/// Keeps the request's filter fields through inheritance and adds the required situation and
	/// resources list, so a single object holds both the query and its results.
	/// </summary>
	public class FindResources_LOCRES_DA : FindResources_LOCREQ_AD
	{        
		[ JsonProperty( Required = Required.Always ) ]
		public Situation_LOCRES_DA situation;

		// Resources
		[ JsonProperty( Required = Required.Always ) ]
		public List<Resource> resources;

        /// <summary>
        /// Hides the inherited authorFilter with a field of the same JSON name and the same
        /// AllowNull rule. It starts explicitly at Uninitialized for responses built in code.
        /// </summary>
        [ JsonProperty( Required = Required.AllowNull ) ]
	    [ JsonConverter( typeof( OptionalAssociationAuthorFilterEnumConverter ) ) ]
        public new AssociationAuthorFilterEnum authorFilter = AssociationAuthorFilterEnum.Uninitialized;

        
        // Resource
		public class Resource
		{
			/// <summary>
			/// The Uninitialized initializer only matters for a Resource built in code. When
			/// reading JSON, the Always rule rejects a resource whose type key is missing.
			/// </summary>
			[ JsonProperty( Required = Required.Always ) ]
			[ JsonConverter( typeof( RequiredResourceTypeEnumConverter ) ) ]
			public ResourceTypeEnum type = ResourceTypeEnum.Uninitialized;


			[ JsonProperty( Required = Required.Always ) ]
			public string accessor;


			/// <summary>
			/// Every resource needs a non-null localUrn. Together with type and accessor, it is one
			/// of three keys a resource cannot omit.
			/// </summary>
			[ JsonProperty( Required = Required.Always ) ]
			[ JsonConverter( typeof( RequiredGuidConverter ) ) ]
			public Guid localUrn;


			/// <summary>
			/// Optional: when the key is absent the dictionary stays null, not empty.
			/// </summary>
			[ JsonProperty( Required = Required.Default ) ]
			public Dictionary<string, string> storageUnits;


            /// <summary>
            /// Optional title; null when not sent.
            /// </summary>
            [ JsonProperty( Required = Required.Default ) ]
            public string title;


            // Associations
            [ JsonProperty( Required = Required.AllowNull ) ]
			public List<MyAssociation> myAssociations;

          
            /* ==========================================================  RESOURCE - ASSOCIATION - TIMESTAMP
             */




            [OnSerializing]
            public void OnSerializing( StreamingContext Context )
            {
            }


            /// <summary>
            /// The four timestamp fields are optional. Absent keys leave 0 for the integer ones and
            /// DateTime.MinValue for the DateTime ones, so those values mean nothing was supplied.
            /// </summary>
            [ JsonProperty( Required = Required.Default ) ]
            public int lastTimeModifiedTimestamp = 0;


            [ JsonProperty( Required = Required.Default ) ]
            public DateTime lastTimeModified = DateTime.MinValue;


            [ JsonProperty( Required = Required.Default ) ]
            public int lastAssociationTimestamp = 0;


            [ JsonProperty( Required = Required.Default ) ]
            public DateTime lastAssociation = DateTime.MinValue;

            
            // MyAssociation
            public class MyAssociation
			{
                /// <summary>
                /// Only the selbeto is mandatory. The other Guids and dates in an association may
                /// be left out.
                /// </summary>
                [ JsonProperty( Required = Required.Always ) ]
                [ JsonConverter( typeof( RequiredGuidConverter ) ) ]
                public Guid selbeto;


                /// <summary>
                /// Optional; when the key is absent the field keeps default(Guid), which is
                /// Guid.Empty.
                /// </summary>
                [ JsonProperty( Required = Required.Default ) ]
                [ JsonConverter( typeof( OptionalGuidConverter ) ) ]
                public Guid byUser;


                /// <summary>
                /// Same rule as byUser: an absent inTheme leaves Guid.Empty.
                /// </summary>
                [ JsonProperty( Required = Required.Default ) ]
                [ JsonConverter( typeof( OptionalGuidConverter ) ) ]
                public Guid inTheme;

                /// <summary>
                /// Unlike globalDateTime, the localDateTime key must appear, although its value may
                /// be null.
                /// </summary>
                [ JsonProperty( Required = Required.AllowNull ) ]
                [ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
                public DateTime localDateTime;


                [ JsonProperty( Required = Required.Default ) ]
                [ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
                public DateTime globalDateTime;
			}
        }
	}


    //============================================================================================

    public class AD_RequestActiveUserDeserialization
    {        
    }

    /// <summary>
    /// Adds a required urn to the fields of AbstractActiveUserMessageBody.
    /// </summary>
    public class DA_ActiveUserLocalResponseSerialization : AbstractActiveUserMessageBody
    {       
        [JsonProperty(Required = Required.Always)]        
        [JsonConverter(typeof(RequiredGuidConverter))]
        public Guid urn;
    }

    // AD_SetActiveUser
    public class AD_RequestSetActiveUserDeserialization : AbstractActiveUserMessageBody    
    {     
        /// <summary>
        /// The password key must be present and non-null, or the request fails at deserialization.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string password;
    }



    //============================================================================================
    //============================================================================================

    // AD_RequestParameters
    public class AD_RequestParametersDeserialization
    {       
    }

    // DA_Parameters
    public class DA_ParametersSerialization
    {
    }


    //============================================================================================

    // AD_SetParameter
    public class AD_SetParameterDeserialization
    {        
    }

    // DA_ParameterSet
    public class DA_ParameterSetSerialization
    {
    }


    //============================================================================================

    // AD_RequestOffline
    public class AD_RequestOfflineDeserialization
    {       
    }   


    //============================================================================================

    // AD_RequestOnline
    public class AD_RequestOnlineDeserialization
    {
    }

    // DA_Online
    public class DA_OnlineSerialization
    {
    }


    //============================================================================================

    // DA_Offline
    public class DA_OfflineSerialization
    {
    }


    //============================================================================================

    // DA_SynchronizationInfo
    public class DA_SynchronizationInfoSerialization
    {                        
        /// <summary>
        /// Both counters are required and unsigned. A JSON value outside 0 to 4,294,967,295 cannot
        /// be stored in them.
        /// </summary>
        [ JsonProperty( Required = Required.Always ) ]
        public uint synchronizationCode;


        [ JsonProperty( Required = Required.Always ) ]
        public uint synchronizationCount;
    }


    //============================================================================================

    // AD_RequestInitData
    public class AD_RequestInitDataDeserialization
    {
    }

    // DA_InitDataDone
    public class DA_InitDataDoneSerialization
    {
    }


    //============================================================================================

    // DA_InitData
    public class DA_InitDataSerialization
    {
        /// <summary>
        /// Every list and me are Always-required, so an empty list is accepted but a missing or
        /// null one rejects the whole body.
        /// </summary>
        [ JsonProperty( Required = Required.Always ) ]
        public MeSerialization me;


        // Users
        [ JsonProperty( Required = Required.Always ) ]
        public List<UserSerialization> users;
        public class MeSerialization : MeDeserialization
        {            
            /// <summary>
            /// Math.Pow(2, 24) gives 16777216.0. Cast to uint and reduced by 1, it becomes
            /// 16777215, which is 0xFFFFFF: each of the three 8-bit channels is 255. This sets the
            /// default colour before any JSON value replaces it.
            /// </summary>
            public MeSerialization() { colour = (uint)Math.Pow( 2, 3 * 8 ) - 1; } // White
        }


        /// <summary>
        /// Theme elements use ThemeSerialization, which adds local and global identifiers to
        /// ThemeDeserialization.
        /// </summary>
        [ JsonProperty( Required = Required.Always ) ]
        public List<ThemeSerialization> themes;
        // Theme
        public class ThemeSerialization : ThemeDeserialization
        {           
            /// <summary>
            /// localUrn must be present. urn and globalCreatedAt below may be absent, in which case
            /// they stay Guid.Empty and DateTime.MinValue.
            /// </summary>
            [ JsonProperty( Required = Required.Always ) ]
            [ JsonConverter( typeof( RequiredGuidConverter ) ) ]
            public Guid localUrn;


            [ JsonProperty( Required = Required.Default ) ]
            [ JsonConverter( typeof( OptionalGuidConverter ) ) ]
            public Guid urn;

            [ JsonProperty( Required = Required.Default ) ]
            [ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
            public DateTime globalCreatedAt;

            
            /// <summary>
            /// Same 0xFFFFFF default colour as MeSerialization.
            /// </summary>
            public ThemeSerialization() { colour = (uint)Math.Pow( 2, 3 * 8 ) - 1; } // White
        }


        // Participants
        [ JsonProperty( Required = Required.Always ) ]
        public List<Participant> participants;

        
        // Intendants
        [ JsonProperty( Required = Required.Always ) ]
        public List<Intendant> intendants;


        // Containers
        [ JsonProperty( Required = Required.Always ) ]
        public List<ContainerSerialization> containers;
        /// <summary>
        /// Gives users the same 0xFFFFFF default colour as me and themes.
        /// </summary>
        public class UserSerialization : UserDeserialization
        {
            public UserSerialization() { colour = (uint)Math.Pow( 2, 3 * 8 ) - 1; } // White
        }


        // Container
        public class ContainerSerialization
        {         
            /// <summary>
            /// All five container fields are Always-required, and each one goes through a converter
            /// whose name starts with Required.
            /// </summary>
            [ JsonProperty( Required = Required.Always ) ]
            [ JsonConverter( typeof( RequiredGuidConverter ) ) ]
            public Guid localUrn;


            /// <summary>
            /// DefaultValue only tells Json.NET's default-value handling what counts as the
            /// default. Because the key is Always-required, the value read from JSON is what ends
            /// up in the field.
            /// </summary>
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
        }


        // Selbetos
        [ JsonProperty( Required = Required.Always ) ]
        public List<SelbetoSerialization> selbetos;
        // Selbeto
        public class SelbetoSerialization : AbstractSynchroSelbetoDeserialization
        {
            /// <summary>
            /// Selbetos are keyed by localUrn here. The two creation dates below must appear as
            /// keys but may be null.
            /// </summary>
            [ JsonProperty( Required = Required.Always ) ]
            [ JsonConverter( typeof( RequiredGuidConverter ) ) ]
            public Guid localUrn;


            [ JsonProperty( Required = Required.AllowNull ) ]
            [ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
            public DateTime localCreatedAt;


            [ JsonProperty( Required = Required.AllowNull ) ]
            [ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
            public DateTime globalCreatedAt;

          
            /// <summary>
            /// Resets the publishingStrategy inherited from AbstractSynchroSelbetoDeserialization,
            /// so an instance built in code starts with Uninitialized and not whatever the base
            /// sets.
            /// </summary>
            public SelbetoSerialization() { publishingStrategy = PublishingStrategyEnum.Uninitialized; }
        }


        // Rights
        [ JsonProperty( Required = Required.Always ) ]
        public List<RightsSerialization> rights;
        /// <summary>
        /// Adds to RightsDeserialization a local and a global creation date; both keys are required
        /// but may be null.
        /// </summary>
        public class RightsSerialization : RightsDeserialization
        {
            [ JsonProperty( Required = Required.AllowNull ) ]
            [ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
            public DateTime localCreatedAt;


            [ JsonProperty( Required = Required.AllowNull ) ]
            [ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
            public DateTime globalCreatedAt;
        }


        // Structures
        [ JsonProperty( Required = Required.Always ) ]
        public List<StructureSerialization> structures;
        // Structure
        public class StructureSerialization : StructureDeserialization
        {
            /// <summary>
            /// Same pair of AllowNull creation dates as for rights, added to
            /// StructureDeserialization.
            /// </summary>
            [ JsonProperty( Required = Required.AllowNull ) ]
            [ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
            public DateTime localCreatedAt;


            [ JsonProperty( Required = Required.AllowNull ) ]
            [ JsonConverter( typeof( OptionalDateTimeConverter ) ) ]
            public DateTime globalCreatedAt;
        }


        // Storage unît URL/path correspondences.
        [JsonProperty(Required = Required.Default)]
        public Dictionary<string, string> storageUnits;


        // Storage unit of the container that has the focus in the client.
        [JsonProperty(Required = Required.Default)]
        public string currentLocalStorageUnit;
        
    }


    //============================================================================================

    public class UninitializedThemeNameException : Exception
    {
    }

    /// <summary>
    /// Neither exception type carries data; the type alone identifies the failure.
    /// </summary>
    public class UninitializedEmailException : Exception
    {
    }
}

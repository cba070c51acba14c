/*
 * Declares the JSON bodies exchanged when an entity's publishing strategy is updated, one class
 * per message stage, most of them built by inheriting the previous stage. Several classes declare
 * a field named situation of a new type, which hides the inherited field of that name, so which
 * field is read depends on the static type used. UpdatePublishingStrategy_SYNREQ_DS also reports
 * the entity, host container and theme GUIDs through two interfaces and swaps them in place once a
 * caller supplies a local-to-global map.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using Selbeto.Data.Enums;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Api.Interfaces;
using Selbeto.Communication.Serialization.Converters;



namespace Selbeto.Communication.Api.MessageBodies {
  //----------------------------------------------------------------------------------
  #region :: Req/Upds :: UpdateEntityPublishingStrategy_LOCRES_DA
  [Serializable]
  public class UpdateEntityPublishingStrategy_LOCRES_DA : UpdateEntityPublishingStrategy_LOCREQ_AD {
    /// <summary>
    /// Required.Always makes Json.NET reject input where this property is absent or null.
    /// </summary>
    [JsonProperty(Required=Required.Always)]
    public Situation_LOCRES_DA situation;
  }
  #endregion
  //----------------------------------------------------------------------------------



  //----------------------------------------------------------------------------------
  #region :: Req/Upds :: UpdatePublishingStrategy_SYNREQ_DS
  [Serializable]
  public class UpdatePublishingStrategy_SYNREQ_DS : UpdateEntityPublishingStrategy_LOCRES_DA, IEntitiesMissingGlobalUrns, IThemesMissingGlobalUrns {
    /// <summary>
    /// Hides the inherited situation field; code holding the object as
    /// UpdateEntityPublishingStrategy_LOCRES_DA reads the other field.
    /// </summary>
    [JsonProperty(Required=Required.Always)]
	public Situation_SYNREQ_DS situation;

    /// <summary>
    /// Always lists exactly two IDs, entity first, without checking whether either is already
    /// global.
    /// </summary>
    public IEnumerable<Guid> GetEntitiesMissingGlobalUrns() {
      return new List<Guid> {
        this.entity, this.structure.hostContainer
      };
    }

    /// <summary>
    /// Succeeds only if the map has a non-empty entry for both IDs, and otherwise returns false
    /// with neither rewritten. For example, if entity maps to a valid GUID but hostContainer has no
    /// entry, the method returns false and entity keeps its local value.
    /// </summary>
    public bool FixEntitiesMissingGlobalUrns(Dictionary<Guid,Guid> localAndGlobalUrns) {
      if(!localAndGlobalUrns.ContainsKey(this.entity) || !localAndGlobalUrns.ContainsKey(this.structure.hostContainer))
        return false;

      // Both IDs must have been assigned before either is rewritten.
      if(localAndGlobalUrns[this.entity] == Guid.Empty || localAndGlobalUrns[this.structure.hostContainer] == Guid.Empty)
        return false;
      this.entity = localAndGlobalUrns[this.entity];
      this.structure.hostContainer = localAndGlobalUrns[this.structure.hostContainer];

      return true;
    }

    /// <summary>
    /// Reads inTheme from this class's own Situation_SYNREQ_DS field, not from the hidden inherited
    /// one.
    /// </summary>
    public IEnumerable<Guid> GetThemesMissingGlobalUrns() {
      return new List<Guid> {
        this.situation.inTheme
      };
    }

    /// <summary>
    /// A missing key or an empty mapped GUID returns false and leaves inTheme unchanged.
    /// </summary>
    public bool FixThemesMissingGlobalUrns(Dictionary<Guid,Guid> localAndGlobalUrns) {
      if(!localAndGlobalUrns.ContainsKey(this.situation.inTheme))
        return false;

      if(localAndGlobalUrns[this.situation.inTheme] != Guid.Empty)
        this.situation.inTheme = localAndGlobalUrns[this.situation.inTheme];
      else
        return false;

      return true;
    }
  }
  #endregion
  //----------------------------------------------------------------------------------



  //----------------------------------------------------------------------------------
  #region :: Req/Upds :: UpdateEntityPublishingStrategy_SYNRES_SD
  public class UpdateEntityPublishingStrategy_SYNRES_SD {
	/// <summary>
	/// Unlike its neighbours, this class inherits nothing, so it declares situation, entity and
	/// structure itself.
	/// </summary>
	[JsonProperty(Required=Required.Always)]
	public Situation_SYNRES_SD situation;

    /// <summary>
    /// RequiredGuidConverter is paired with Required.Always on every GUID field in both files.
    /// </summary>
    [JsonProperty(Required=Required.Always)]
    [JsonConverter(typeof(RequiredGuidConverter))]
    public Guid entity;

	[JsonProperty(Required=Required.Always)]
	public Structure structure;

    //----------------------------------------------------------------------------------
    #region :: Req/Upds :: UpdateEntityPublishingStrategy_SYNRES_SD.Structure
    public class Structure {
      [JsonProperty(Required=Required.Always)]
      [JsonConverter(typeof(RequiredGuidConverter))]
      public Guid hostContainer;
    }
    #endregion
    //----------------------------------------------------------------------------------
  }
  #endregion
  //----------------------------------------------------------------------------------



  //----------------------------------------------------------------------------------
  #region :: Req/Upds :: UpdateEntityPublishingStrategy_SYNRES_DA
  public class UpdateEntityPublishingStrategy_SYNRES_DA : UpdateEntityPublishingStrategy_SYNRES_SD {
    /// <summary>
    /// Hides the Situation_SYNRES_SD field declared in the base class.
    /// </summary>
    [JsonProperty(Required=Required.Always)]
    public Situation_SYNRES_DA situation;
  }
  #endregion
  //----------------------------------------------------------------------------------



  //----------------------------------------------------------------------------------
  #region :: Req/Upds :: UpdateEntityPublishingStrategy_BRCAST_SD
  public class UpdateEntityPublishingStrategy_BRCAST_SD : UpdateEntityPublishingStrategy_LOCRES_DA {
    /// <summary>
    /// Hides the inherited situation. The two resource lists below use Required.Default, so they
    /// may be absent and then stay null.
    /// </summary>
    [JsonProperty(Required=Required.Always)]
    public Situation_BRCAST_SD situation;

    [JsonProperty(Required=Required.Default)]
    public List<SD_FullServerSnapshotDeserialization.ResourceWithAssociations> discoveredResources;

    [JsonProperty(Required=Required.Default)]
    public List<SD_FullServerSnapshotDeserialization.ResourceWithAssociations> disappearedResources;

    #region :: Tests ::
    /// <summary>
    /// Sets only the entity, strategy, structure and situation fields and leaves both resource
    /// lists null. globalDateTime is taken from a second DateTime.Now call plus five seconds, so it
    /// is at least five seconds after localDateTime.
    /// </summary>
    public static UpdateEntityPublishingStrategy_BRCAST_SD MakeTestData(Guid selbetoGlobalUrn, PublishingStrategyEnum publishingStrategy, Guid broadcastUser, Guid hostContainerGlobalUrn, Guid inThemeUrn) {
      return new UpdateEntityPublishingStrategy_BRCAST_SD {
        entity = selbetoGlobalUrn,
        publishingStrategy = publishingStrategy,
        structure = new UpdateEntityPublishingStrategy_BRCAST_SD.Structure {
          hostContainer = hostContainerGlobalUrn
        },
        situation = new Situation_BRCAST_SD {
          byUser = broadcastUser,
          inTheme = inThemeUrn,
          localDateTime = DateTime.Now,
          globalDateTime = DateTime.Now.AddSeconds(5)
        }
      };
    }
    #endregion
  }
  #endregion
  //----------------------------------------------------------------------------------



  //----------------------------------------------------------------------------------
  #region :: Req/Upds :: UpdateEntityPublishingStrategy_BRCAST_DA
  public class UpdateEntityPublishingStrategy_BRCAST_DA : UpdateEntityPublishingStrategy_BRCAST_SD {
    /// <summary>
    /// Hides the Situation_BRCAST_SD field, which is the one MakeTestData fills in.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public Situation_BRCAST_DA situation;
  }
  #endregion
  //----------------------------------------------------------------------------------
}

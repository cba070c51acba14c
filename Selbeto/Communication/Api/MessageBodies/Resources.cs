/*
 * Declares the JSON bodies for a resource update: a request carrying accessor, title and type, and
 * a response that adds a situation and the resource's local URN. Every field is Required.Always,
 * so Json.NET rejects a message that lacks any of them or has a null value.
 */
using System;
using System.Runtime.Serialization;

using Newtonsoft.Json;

using Selbeto.Data.Enums;
using Selbeto.Communication.Api.Common;

using Selbeto.Communication.Serialization.Converters;



namespace Selbeto.Communication.Api.MessageBodies {
  //----------------------------------------------------------------------------------
  #region :: Req/Upds :: UpdateResource_LOCREQ_AD
  [Serializable]
  public class UpdateResource_LOCREQ_AD {
    [JsonProperty(Required=Required.Always)]
    public string accessor;

    [JsonProperty(Required=Required.Always)]
    public string title;

    /// <summary>
    /// The type must pass through RequiredResourceTypeEnumConverter during (de)serialization.
    /// </summary>
    [JsonProperty(Required=Required.Always)]
    [JsonConverter(typeof(RequiredResourceTypeEnumConverter))]
    public ResourceTypeEnum type;



    [OnDeserialized]
    public void OnDeserialized(StreamingContext Context) { }



    #region :: Tests ::
    /// <summary>
    /// Fills only accessor and title, so type keeps the enum's default value.
    /// </summary>
    public static UpdateResource_LOCREQ_AD MakeTestData(string accessor, string title, Guid inThemeUrn) {
      return new UpdateResource_LOCREQ_AD {
        accessor = accessor,
        title = title
      };
    }
    #endregion
  }
  #endregion
  //----------------------------------------------------------------------------------



  //----------------------------------------------------------------------------------
  #region :: Resp/Brds :: UpdateResource_LOCRES_DA
  [Serializable]
  public class UpdateResource_LOCRES_DA : UpdateResource_LOCREQ_AD {
    /// <summary>
    /// The response repeats all request fields by inheritance and adds these two.
    /// </summary>
    [JsonProperty(Required=Required.Always)]
    public Situation_LOCRES_DA situation;

    /// <summary>
    /// Pairs RequiredGuidConverter with Required.Always, as the GUID fields in the
    /// publishing-strategy bodies do.
    /// </summary>
    [JsonProperty(Required=Required.Always)]
    [JsonConverter(typeof(RequiredGuidConverter))]
    public Guid localUrn;
  }
  #endregion
  //----------------------------------------------------------------------------------
}

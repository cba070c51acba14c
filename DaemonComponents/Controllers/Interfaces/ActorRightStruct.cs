using System;
using Selbeto.Data.Enums;

namespace DaemonComponents.Controllers.Interfaces
{
  public struct ActorRightStruct
  {
    public System.Guid ThemeUrn;
    public System.Guid EntityLocalUrn;
    public System.DateTime GlobalCreatedAt;
    public System.DateTime LocalCreatedAt;
    public RightsEnum Rights;

    /// <summary>
    /// Default right is Read with empty urns and MinValue dates, used as an "unset" placeholder.
    /// </summary>
    public static ActorRightStruct MakeRight()
    {
      return new ActorRightStruct()
      {
        ThemeUrn = System.Guid.Empty,
        EntityLocalUrn = System.Guid.Empty,
        Rights = RightsEnum.Icon,
        GlobalCreatedAt = System.DateTime.MinValue,
        LocalCreatedAt = System.DateTime.MinValue
      };
    }

  }
}

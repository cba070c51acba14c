/*
 * Holds one rights entry that ties a theme and an entity local URN to a rights value and two
 * creation times.
 */
using System;
using Selbeto.Data.Enums;

namespace DaemonComponents.Controllers.Interfaces
{
  public struct ActorRightStruct
  {
    public Guid ThemeUrn;
    public Guid EntityLocalUrn;
    public DateTime GlobalCreatedAt;
    public DateTime LocalCreatedAt;
    public RightsEnum Rights;

    /// <summary>
    /// Returns a placeholder with empty URNs, RightsEnum.Icon and DateTime.MinValue for both times.
    /// </summary>
    public static ActorRightStruct MakeRight()
    {
      return new ActorRightStruct()
      {
        ThemeUrn = Guid.Empty,
        EntityLocalUrn = Guid.Empty,
        Rights = RightsEnum.Icon,
        GlobalCreatedAt = DateTime.MinValue,
        LocalCreatedAt = DateTime.MinValue
      };
    }

  }
}

/*
 * Maps a global urn back to a local urn for the active user.
 */
using System;

namespace DaemonComponents.Controllers.Interfaces
{
    public interface IGetLocalUrnController
    {
        Guid GetLocalUrn(Guid globalUrn, Guid activeUserUrn);
    }
}

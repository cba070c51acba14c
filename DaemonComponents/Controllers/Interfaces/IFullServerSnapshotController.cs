/*
 * Runs on a full server snapshot body for the active user and returns a bool.
 */
using System;
using Selbeto.Communication.Api.MessageBodies;

namespace DaemonComponents.Controllers.Interfaces
{
    public interface IFullServerSnapshotController
    {
        bool Execute(SD_FullServerSnapshotDeserialization messageBody, Guid activeUserUrn);
    }
}

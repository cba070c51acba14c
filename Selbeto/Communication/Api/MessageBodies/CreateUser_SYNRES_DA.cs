/*
 * User sync response body that adds nothing to CreateUser_SYNRES_SD.
 */
using System;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class CreateUser_SYNRES_DA : CreateUser_SYNRES_SD
    { }
}

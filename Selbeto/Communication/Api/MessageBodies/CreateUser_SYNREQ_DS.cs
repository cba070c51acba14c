/*
 * Sync request body for user creation with the same fields as CreateUser_LOCREQ_AD.
 */
using System;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class CreateUser_SYNREQ_DS : CreateUser_LOCREQ_AD
    { }
}

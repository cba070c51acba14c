/*
 * Broadcast user body with exactly the fields of CreateUser_BRCAST_SD.
 */
namespace Selbeto.Communication.Api.MessageBodies
{
    public class CreateUser_BRCAST_DA : CreateUser_BRCAST_SD
    { }
}

/*
 * A local connection that takes data and an optional type.
 */
namespace Common.Network.Interfaces
{
    public interface ILocalCommunicationEndpoint
    {
        void Send(object data, string type = null);
    }
}

/*
 * Maps emitter names to endpoints; Send takes a type, data and an optional emitter.
 */
namespace Common.Network.Interfaces
{
    public interface ILocalCommunicationEndpointsRegistry
    {
        EndpointHolder GetEndpointHolder(string emitter);
        void Register(string emitter, ILocalCommunicationEndpoint lastEndpoint);
        void Send(string type, object data, string emitter = null);
        void Remove(string emitter);
    }
}

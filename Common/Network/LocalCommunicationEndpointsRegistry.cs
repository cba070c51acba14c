/*
 * Maps emitter ids to endpoint holders and routes messages either to one of them or to all.
 * Register updates an existing holder in place, so a holder fetched earlier through
 * GetEndpointHolder sees the new endpoint. An endpoint whose Send throws is removed from the map,
 * and it must be registered again before it can receive anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Network.Interfaces;

namespace Common.Network
{
    public class LocalCommunicationEndpointsRegistry : ILocalCommunicationEndpointsRegistry
    {
        private readonly Dictionary<string, EndpointHolder> _registry;
        private readonly ILogger _logger;

        public LocalCommunicationEndpointsRegistry(ILogger logger)
        {
            _registry = new Dictionary<string, EndpointHolder>();
            _logger = logger;
        }

        public EndpointHolder GetEndpointHolder(string emitter)
        {
            // Throws KeyNotFoundException for an id that was never registered or has since been
            // removed.
            return _registry[emitter];
        }

        public void Register(string emitter, ILocalCommunicationEndpoint lastEndpoint)
        {
            // Null or empty ids are ignored, so nothing is ever stored under them.
            if (!string.IsNullOrEmpty(emitter))
            {

                if (!_registry.ContainsKey(emitter) || _registry[emitter] == null)
                    _registry[emitter] = new EndpointHolder
                    {
                        Endpoint = lastEndpoint
                    };
                else
                {
                    _registry[emitter].Endpoint = lastEndpoint;
                }
            }
        }

        public void Send(string type, object data, string emitter = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(emitter))
                {
                    // An unknown id sends nothing. A holder whose endpoint is null throws here and
                    // is then removed by the outer catch.
                    if (_registry.ContainsKey(emitter))
                        _registry[emitter].Endpoint.Send(data, type);
                }
                else
                {
                    if (_registry.Count > 0)
                    {
                        // Iterates over a copy, so removing a failed entry inside the loop does
                        // not break the enumeration.
                        foreach (var endpoint in _registry.ToList())
                        {
                            try
                            {
                                endpoint.Value.Endpoint.Send(data, type);
                            }
                            catch (Exception e)
                            {
                                // A dead endpoint is logged and dropped; the others still get the
                                // message.
                                _logger.Log(LoggerMessageTypes.Error, null, null, null, e);
                                _registry.Remove(endpoint.Key);
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Log(LoggerMessageTypes.Error, null, null, null, e);

                // A failed send drops the target emitter.
                if (!string.IsNullOrEmpty(emitter) && _registry.ContainsKey(emitter))
                    _registry.Remove(emitter);
            }
        }

        public void Remove(string emitter)
        {
            // Removing an id that is not present does nothing.
            _registry.Remove(emitter);
        }
    }
}

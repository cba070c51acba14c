/*
 * Marker exception with only a parameterless constructor and no extra data.
 */
using System;
namespace Common.Network
{
    public class ServerReachableException : Exception
    {
        public ServerReachableException()
        {
        }
    }
}

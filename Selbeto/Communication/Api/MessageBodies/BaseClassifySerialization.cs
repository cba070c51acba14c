/*
 * Base for classify bodies; IsSendable tells whether the inherited add or remove collection holds
 * any item.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public abstract class BaseClassifySerialization : BaseClassify
    {
        public bool IsSendable()
        {
            // A null collection and an empty one both count as nothing to send.
            return (add != null && add.Count != 0) || (remove != null && remove.Count != 0);
        }

        [OnSerializing]
        public void OnSerializing(StreamingContext context)
        {
        }
    }
}

/*
 * Adds a usability check and an empty post-deserialization hook to the classify body shape.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Selbeto.Communication.Serialization.Converters;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public abstract class BaseClassifyDeserialization : BaseClassify
    {
        /// <summary>
        /// True when at least one list has entries; both null or both empty gives false.
        /// </summary>
        public bool IsUsable()
        {
            return (add != null && add.Count != 0) || (remove != null && remove.Count != 0);
        }

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
        }
    }
}

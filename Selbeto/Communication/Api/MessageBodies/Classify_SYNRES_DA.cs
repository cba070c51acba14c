/*
 * Classify_SYNRES_DA reuses every member of Classify_LOCRES_DA and hides only situation, giving it
 * the Situation_Classify_SYNRES_DA type.
 */
using System;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Api.MessageBodies
{
    [Serializable]
    public class Classify_SYNRES_DA : Classify_LOCRES_DA
    {
        public new Situation_Classify_SYNRES_DA situation;
    }
}

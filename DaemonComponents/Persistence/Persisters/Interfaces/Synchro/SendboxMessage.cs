/*
 * Message record with a numeric id, a message urn, an untyped body and its type name. Three flags
 * say whether the entities, themes or resources it refers to still lack global urns.
 * MakeSendboxMessage leaves the body null and every flag false.
 */
using System;

namespace DaemonComponents.Persistence.Persisters.Interfaces.Synchro
{
	public struct SendboxMessage
	{
		public int SendboxMessageId;
		public Guid MessageUrn;
        public object MessageBody;
		public string MessageType;
        public bool EntitiesMissingGlobalUrns;
        public bool ThemesMissingGlobalUrns;
        public bool ResourcesMissingGlobalUrns;

		public static SendboxMessage MakeSendboxMessage()
		{
			return new SendboxMessage
			{
				SendboxMessageId = 0,
				MessageUrn = Guid.Empty,
				MessageType = "",
				MessageBody = null,
                EntitiesMissingGlobalUrns = false,
                ThemesMissingGlobalUrns = false,
                ResourcesMissingGlobalUrns = false
			};
		}
	}
}

/*
 * Synchronisation state: the last message id, whether a server snapshot is done, and an offline
 * flag, all zero or false at first.
 */
namespace DaemonComponents.Persistence.Persisters.Interfaces.Synchro
{
	public struct SynchroState
	{
		public int LastMessageId;
		public bool ServerSnapshotDone;
		public bool OfflineMode;

		public static SynchroState MakeSynchroState()
		{
			return new SynchroState
			{
				LastMessageId = 0,
				ServerSnapshotDone = false,
				OfflineMode = false
			};
		}
	}
}

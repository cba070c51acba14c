using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using static Selbeto.Communication.Api.MessageBodies.DA_InitDataSerialization;

namespace DaemonComponents.Controllers
{
    /// <summary>
	/// Controller class for rights.
	/// </summary>
	public class RightsController : BaseController, IRightsController
	{
		#region constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="daemonParameters">Daemon parameters.</param>
		/// <param name="userDataPersister">User data persister.</param>
		/// <param name="logger">The logger object.</param>
        public RightsController(
			IDaemonParameters daemonParameters,
			IUserDataPersister userDataPersister,
            ILogger logger) : base(
				userDataPersister.PersistenceBackend,
				daemonParameters,
				userDataPersister,
                logger)
		{
		}

		#endregion

		#region IRightsController methods

		/// <summary>
		/// Gets the init data for the client.
		/// </summary>
		/// <param name="queryExecutor">Query executor.</param>
		/// <returns>List of serialization.</returns>
		public List<RightsSerialization> GetInitData(IQueryExecutor queryExecutor)
		{
			// Starts empty so that a failure in the read or the mapping still returns an empty
			// list rather than null.
			var result = new List<RightsSerialization>();
			try
			{
				var rightsStructList = this.UserDataPersister.ThemesRightsPersister.GetAll(queryExecutor);

				// Each stored rights record maps to exactly one serialization record; an empty
				// store yields an empty list.
				result = rightsStructList.Select(ars => new RightsSerialization
				{
					theme = ars.ThemeUrn,
					entity = ars.EntityLocalUrn,
					localCreatedAt = ars.LocalCreatedAt,
					globalCreatedAt = ars.GlobalCreatedAt,
					type = ars.Rights
				}).ToList();
			}
			catch (Exception ex)
			{
				// Any exception is logged and swallowed, so callers cannot tell a failure from
				// having no rights.
				this.Logger.Log(LoggerMessageTypes.Exception, "", null, null, ex);
			}
			// ToList is inside the try, so a partial result is never returned.
			return result;
		}

		#endregion
    }
}

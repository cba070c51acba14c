using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using Common.Persistence.Sqlite.Exceptions;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using DaemonComponents.Persistence.Persisters.Sqlite.Exceptions;
using Selbeto.Data.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
	/// <summary>
	/// Persister for resources in an Sqlite database
	/// </summary>
	public class ResourcesSqlitePersister : BaseSqlitePersister, IResourcesPersister
	{
		#region Constructor

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="logger">Logger</param>
		public ResourcesSqlitePersister(ILogger logger) : base(logger)
		{
		}

		#endregion Constructor

		#region IResourcesPersister Members

		/// <summary>
		/// Creates a resource
		/// </summary>
		/// <param name="localUrn">localUrn</param>
		/// <param name="globalUrn">globalUrn</param>
		/// <param name="resourceType">resourceType</param>
		/// <param name="transaction">transaction</param>
		/// <param name="title">title</param>
		public void Create(Guid localUrn, Guid globalUrn,
				ResourceTypeEnum resourceType, ITransaction transaction,
				string title = "")
		{
			// The insert is only queued on the transaction, so nothing is written until the caller
			// commits it. The final false is passed through unchanged; the icons inserts in the
			// selbetos persister pass true where a duplicate key must not fail.
			transaction.Add(BuildInsertQuery("resources", new Dictionary<string, object> {
				{ "local_urn", FormatGuid(localUrn) },
				{ "global_urn", FormatGuid(globalUrn) },
				{ "type", resourceType },
				{ "title", title }
			}, false));
		}

		/// <summary>
		/// Deletes a resource
		/// </summary>
		/// <param name="localUrn"> localUrn</param>
		/// <param name="transaction">transaction</param>
		public void Delete(Guid localUrn, ITransaction transaction)
		{
			// Only the resources row is removed. Rows in other tables keyed by the same localUrn
			// are left in place.
			transaction.Add(BuildDeleteQuery("resources", new Dictionary<string, object> { { "local_urn", FormatGuid(localUrn) } }));
		}

		/// <summary>
		/// Gets all resources
		/// </summary>
		/// <param name="queryExecutor">queryExecutor</param>
		/// <returns>resource list</returns>
		public List<ResourceStruct> GetAll(IQueryExecutor queryExecutor)
		{
			// Rows come back ordered by local_urn, which lets callers pair them with another
			// table's rows sorted the same way.
			return queryExecutor.AddWithResult(BuildSelectQuery("resources", null, null, new List<string> { "local_urn" }))
				.Select(d => DbDicToStruct(d)).ToList();
		}

		/// <summary>
		/// Gets all resources of the asked ResourceTypeEnum
		/// </summary>
		/// <param name="type">type</param>
		/// <param name="queryExecutor">queryExecutor</param>
		/// <returns>resources list</returns>
		protected IEnumerable<ResourceStruct> GetAllByType(ResourceTypeEnum type, IQueryExecutor queryExecutor)
		{
			// None yields null rather than an empty list, so callers must test for null before
			// iterating.
			if (type == ResourceTypeEnum.Uninitialized) return null;

			return queryExecutor.AddWithResult(BuildSelectQuery("resources", null, new Dictionary<string, object> { { "type", type } },
					new List<string> { "local_urn" }))
				.Select(d => DbDicToStruct(d)).ToList();
		}

		/// <summary>
		/// Gets a resource
		/// </summary>
		/// <param name="localUrn">localUrn</param>
		/// <param name="queryExecutor">queryExecutor</param>
		/// <returns>resource</returns>
		public ResourceStruct Get(Guid localUrn, IQueryExecutor queryExecutor)
		{
			// The row is matched on localUrn alone. If several rows match, only the first one is
			// used.
			var d = queryExecutor.AddWithResult(BuildSelectQuery("resources", null,
				new Dictionary<string, object> { { "local_urn", FormatGuid(localUrn) } }));

			// A missing row gives the default resource from MakeResource rather than null or an
			// exception.
			return (d.Count == 0 ? ResourceStruct.MakeResource() :
				DbDicToStruct(d.First()));
		}

		/// <summary>
		/// Updates a resource
		/// </summary>
		/// <param name="localUrn">localUrn</param>
		/// <param name="title">title</param>
		/// <param name="localUpdatedAt">localUpdatedAt</param>
		/// <param name="queryExecutor">queryExecutor</param>
		public void Update(Guid localUrn, string title, DateTime localUpdatedAt, IQueryExecutor queryExecutor)
		{
			// This runs at once through the query executor rather than being queued on a
			// transaction, so it is not undone if the caller's transaction later fails.
			queryExecutor.AddWithResult(BuildUpdateQuery("resources",
				new Dictionary<string, object> {
					{ "title", title },
					{ "local_updated_at", FormatDateTime(localUpdatedAt) }
				},
				new Dictionary<string, object> {
					{ "local_urn", FormatGuid(localUrn) }
				}
			));
		}

		/// <summary>
		/// Sets the globalUrn of the resource
		/// </summary>
		/// <param name="localUrn">localUrn of the resource</param>
		/// <param name="globalUrn">globalUrn of the resource</param>
		/// <param name="transaction">transaction</param>
		public void SetGlobalUrn(Guid localUrn, Guid globalUrn, ITransaction transaction)
		{
			// The global_urn is the only column written, and no updated-at timestamp is changed.
			transaction.Add(BuildUpdateQuery("resources",
				new Dictionary<string, object>
				{
					{ "global_urn", FormatGuid(globalUrn) }
				},
				new Dictionary<string, object> {
					{ "local_urn", FormatGuid(localUrn) }
				}
			));
		}

		/// <summary>
		/// Gets the globalUrn corresponding to the localUrn. Returns empty guid if the localUrn 
		/// can't be found or if the globalUrn given is empty
		/// </summary>
		/// <param name="localUrn">the local key</param>
		/// <param name="queryExecutor">queryExecutor</param>
		/// <returns>the globalUrn corresponding to the given localUrn</returns>
		public Guid GetGlobalUrn(Guid localUrn, IQueryExecutor queryExecutor)
		{
			// Only the global_urn column is selected, so the consistency checks below look at that
			// one key.
			var dics = queryExecutor.AddWithResult(BuildSelectQuery("resources", new List<string> { "global_urn" },
					new Dictionary<string, object> { { "local_urn", FormatGuid(localUrn) } }));

			// A mapped value comes back only when a row exists with a non-null, non-empty
			// global_urn. A null result list or zero rows give Guid.Empty.
			return dics == null || !(dics.Count != 0 && dics.First().ContainsKey("global_urn") && dics.First()["global_urn"] != null && !string.IsNullOrEmpty(dics.First()["global_urn"].ToString())) ? Guid.Empty :
				MakeGuid(dics.First()["global_urn"], "resources::global_urn");
		}

		/// <summary>
		/// Gets the localUrn corresponding to the globalUrn given. Returns empty guid if the globalUrn can't be found
		/// </summary>
		/// <param name="globalUrn">globalUrn</param>
		/// <param name="queryExecutor">queryExecutor</param>
		/// <returns>the localUrn corresponding to the given globalUrn</returns>
		public Guid GetLocalUrn(Guid globalUrn, IQueryExecutor queryExecutor)
		{
			// This is the reverse lookup and is matched on global_urn. Passing Guid.Empty matches
			// any rows whose global_urn was stored as the empty Guid.
			var dics = queryExecutor.AddWithResult(BuildSelectQuery("resources", new List<string> { "local_urn" },
					new Dictionary<string, object> { { "global_urn", FormatGuid(globalUrn) } }));

			// This applies the same rule as GetGlobalUrn to local_urn. A null list, zero rows or
			// a blank value give Guid.Empty.
			return dics == null || !(dics.Count != 0 && dics.First().ContainsKey("local_urn") && dics.First()["local_urn"] != null && !string.IsNullOrEmpty(dics.First()["local_urn"].ToString())) ? Guid.Empty :
				MakeGuid(dics.First()["local_urn"], "resources::local_urn");
		}

		#endregion IResourcesPersister Members

		#region Public methods

		/// <summary>
		/// Converts a db dictionary representing a resource to a ResourceStruct
		/// </summary>
		/// <param name="dic">dic</param>
		/// <returns>a resource</returns>
		public static ResourceStruct DbDicToStruct(Dictionary<string, object> dic)
		{
			// An empty or null row maps to the default resource. Otherwise local_urn and type must
			// be present, because indexing a missing key throws, and type must parse as an int.
			// global_urn and title fall back to Guid.Empty and "".
			ResourceStruct s = ((dic == null || dic.Count == 0) ? ResourceStruct.MakeResource() : new ResourceStruct
			{
				LocalUrn = MakeGuid(dic["local_urn"], "resources::local_urn", true),
				GlobalUrn = (dic.ContainsKey("global_urn") ? MakeGuid(dic["global_urn"], "resources::global_urn") : Guid.Empty),
				ResourceType = ResourceTypeEnumValue.ToEnum(int.Parse(dic["type"].ToString())),
				Title = (dic.ContainsKey("title") && dic["title"] != null ? dic["title"].ToString() : ""),
			});
			return s;
		}

		#endregion Public methods

		#region Protected methods

		/// <summary>
		/// Checks that the parent and the child have the same non-empty localUrn
		/// </summary>
		/// <param name="parentLocalUrn">parentLocalUrn</param>
		/// <param name="childLocalUrn">childLocalUrn</param>
		protected void CheckInheritanceConsistency(Guid parentLocalUrn, Guid childLocalUrn)
		{
			// Guid.Empty on either side counts as a mismatch, so a child whose parent row is
			// missing always throws.
			if (parentLocalUrn == Guid.Empty || childLocalUrn == Guid.Empty || parentLocalUrn != childLocalUrn)
			{
				// The table names given to the exception only label the error and do not change
				// the check.
				throw new LocalUrnException("resources", "urls", parentLocalUrn, childLocalUrn);
			}
		}

		#endregion Protected methods
	}
}

/*
 * Maps theme–user membership rows in the participants table to and from ParticipantStruct values,
 * using the query builders from BaseSqlitePersister. The write methods only build insert or delete
 * queries and add them to the caller's executor or transaction, so the caller decides when they
 * run. The read methods send a select through AddWithResult and convert each returned row
 * dictionary with DbDicToStruct. Guids and dates are passed through the base formatting helpers
 * before they go into any column dictionary.
 */
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
	public class ParticipantsSqlitePersister : BaseSqlitePersister, IParticipantsPersister
	{
		public ParticipantsSqlitePersister(ILogger logger) : base(logger) { }

		public void Create( Guid themeUrn, Guid userUrn, DateTime createdAt, IQueryExecutor queryExecutor )
		{
			Dictionary<string, object> values = new Dictionary<string, object>
			{
				{ "theme", FormatGuid(themeUrn) },
				{ "user", FormatGuid(userUrn) },
				{ "created_at", FormatDateTime(createdAt) }
			};

			queryExecutor.Add( BuildInsertQuery( "participants", values, false ) );
		}

		/// <summary>
		/// Both user and theme go into the where dictionary, so only rows matching that exact pair
		/// are removed. The parameter order is user first, which is the reverse of Create.
		/// </summary>
		public void Delete( Guid userUrn, Guid themeUrn, IQueryExecutor queryExecutor )
		{
			Dictionary<string, object> wheres = new Dictionary<string, object>
			{
				{ "user", FormatGuid(userUrn) },
				{ "theme", FormatGuid(themeUrn) }
			};
			queryExecutor.Add( BuildDeleteQuery("participants", wheres) );
		}

		/// <summary>
		/// Takes an ITransaction instead of an IQueryExecutor. It filters on theme alone, so every
		/// member row of that theme is removed.
		/// </summary>
		public void DeleteAllForTheme( Guid themeUrn, ITransaction transaction )
		{
			Tuple<string, Dictionary<string, object>> deleteQuery = BuildDeleteQuery( "participants", new Dictionary<string, object>
			{
				{ "theme", FormatGuid(themeUrn) }
			} );

			transaction.Add( deleteQuery );
		}

		public IEnumerable<ParticipantStruct> GetAll( IQueryExecutor queryExecutor )
		{
			List<Dictionary<string, object>> dbValues = queryExecutor.AddWithResult( BuildSelectQuery("participants", null, null, null, null, null, false, null) );
			return dbValues.Select( DbDicToStruct ).ToList();
		}

		public List<ParticipantStruct> GetAllByTheme( Guid themeUrn, IQueryExecutor queryExecutor )
		{
			var dbValues = queryExecutor.AddWithResult( BuildSelectQuery( "participants", null, new Dictionary<string, object>
				{
					{ "theme", FormatGuid(themeUrn) }
				}, null, null, null ) );
			return dbValues.Select( DbDicToStruct ).ToList();
		}

		/// <summary>
		/// Filters on user alone and returns that user's participant rows; each row's ThemeLocalUrn
		/// identifies one of the themes.
		/// </summary>
		public List<ParticipantStruct> GetThemesByMember( Guid userUrn, IQueryExecutor queryExecutor )
		{
			return queryExecutor.AddWithResult( BuildSelectQuery( "participants", null, new Dictionary<string, object>
				{
					{ "user", FormatGuid(userUrn) }
				}, null, null, null ) ).Select( DbDicToStruct ).ToList();
		}

		public ParticipantStruct GetMember( Guid themeUrn, Guid userUrn, IQueryExecutor queryExecutor )
		{
			var dbValues = queryExecutor.AddWithResult( BuildSelectQuery( "participants", null, new Dictionary<string, object>
				{
					{ "theme", FormatGuid(themeUrn) },
					{ "user", FormatGuid(userUrn) }
				} ) );

			// An empty result returns ParticipantStruct.MakeParticipant() instead of throwing. If
			// several rows match, only the first is used.
			return dbValues.Count == 0 ? ParticipantStruct.MakeParticipant() : DbDicToStruct( dbValues.First() );
		}

		/// <summary>
		/// A null or empty row also falls back to MakeParticipant(). Otherwise the theme, user and
		/// created_at columns must all be present in the dictionary.
		/// </summary>
		private static ParticipantStruct DbDicToStruct( IReadOnlyDictionary<string, object> dic )
		{
			ParticipantStruct result = dic == null || dic.Count == 0 ? ParticipantStruct.MakeParticipant() :
           new ParticipantStruct
           {
               ThemeLocalUrn = MakeGuid( dic["theme"], "participants::theme" ),
               UserUrn = MakeGuid( dic["user"], "participants::user" ),
               CreatedAt = MakeDateTimeFromDb( dic["created_at"] )
           };

           return result;
		}

	}
}

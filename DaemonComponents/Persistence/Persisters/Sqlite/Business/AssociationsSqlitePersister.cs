/*
 * Stores and queries the links between resources and selbetos in the SQLite associations table.
 * Each link is keyed by resource, selbeto, creating user and theme, and carries a local and a
 * global creation time. Write methods only add insert, update or delete queries to a
 * caller-supplied transaction, while reads run through a query executor and map each row with
 * DbDicToStruct. Find is the main search: it selects matching resources with hand-built SQL, loads
 * their URL or file details with join queries, and fetches their associations. It then pairs these
 * per resource with the latest association time, and for an AND search keeps only resources whose
 * associations cover the requested list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Controllers;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Selbeto.Data.Enums;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    public class AssociationsSqlitePersister : BaseSqlitePersister, IAssociationsPersister
    {
        private readonly IUrlPersister _urlsSqlitePersister;

        public AssociationsSqlitePersister(ILogger logger, IUrlPersister urlsSqlitePersister) : base(logger)
        {
            _urlsSqlitePersister = urlsSqlitePersister;
        }

        /// <summary>
        /// Adds one insert for a full association row to the transaction. Guids and times pass
        /// through FormatGuid and FormatDateTime, so the stored text matches what the other methods
        /// put in their where clauses.
        /// </summary>
        public void Create(Guid resource, Guid selbetoUrn, Guid createdByUser, Guid inTheme, DateTime localDateTime, DateTime globalDateTime, ITransaction transaction)
        {
            transaction.Add(BuildInsertQuery("associations", new Dictionary<string, object>
            {
                {"resource", FormatGuid(resource)},
                {"selbeto", FormatGuid(selbetoUrn)},
                {"created_by_user", FormatGuid(createdByUser)},
                {"in_theme", FormatGuid(inTheme)},
                {"local_last_created_at", FormatDateTime(localDateTime)},
                {"global_last_created_at", FormatDateTime(globalDateTime)}
            }, false));
        }

        /// <summary>
        /// Delete a specific association of a tag from a resource
        /// </summary>
        public void Delete(Guid resource, Guid selbetoLocalUrn, ITransaction transaction, Guid createdByUser = new Guid(), Guid inTheme = new Guid())
        {
            // Resource and selbeto are always matched. The two optional guids default to
            // Guid.Empty and are then left out of the filter. A call with only resource and
            // selbeto therefore removes that pair's rows for every user and theme.
            var where = new Dictionary<string, object>
            {
                {"resource", FormatGuid(resource)},
                {"selbeto", FormatGuid(selbetoLocalUrn)}
            };

            if (createdByUser != Guid.Empty) where.Add("created_by_user", FormatGuid(createdByUser));
            if (inTheme != Guid.Empty) where.Add("in_theme", FormatGuid(inTheme));
            transaction.Add(BuildDeleteQuery("associations", where));
        }

        /// <summary>
        /// Delete all the association of a selbeto (eg when tag is deleted)
        /// </summary>
        public void DeleteAll(Guid selbetoLocalUrn, ITransaction transaction)
        {
            transaction.Add(BuildDeleteQuery("associations", new Dictionary<string, object>
            {
                {"selbeto", FormatGuid(selbetoLocalUrn)}
            }));

        }

        /// <summary>
        /// Matches resource, selbeto and creating user. If inTheme is omitted, the local time is
        /// set on that user's rows for the pair in every theme.
        /// </summary>
        public void SetLocalCreatedAt(Guid resource, Guid selbetoLocalUrn, Guid createdByUser, DateTime localCreatedAt, ITransaction transaction, Guid inTheme = new Guid())
        {
            var where = new Dictionary<string, object>
            {
                {"resource", FormatGuid(resource)},
                {"selbeto", FormatGuid(selbetoLocalUrn)},
                {"created_by_user", FormatGuid(createdByUser)},
            };

            if (inTheme != Guid.Empty) where.Add("in_theme", FormatGuid(inTheme));

            transaction.Add(BuildUpdateQuery("associations",
                new Dictionary<string, object>
                {
                    {"local_last_created_at", FormatDateTime(localCreatedAt)},
                },
            where));
        }

        /// <summary>
        /// Same matching as SetLocalCreatedAt, but only global_last_created_at is written, so the
        /// two timestamps can be advanced independently.
        /// </summary>
        public void SetGlobalCreatedAt(Guid resource, Guid selbetoLocalUrn, Guid createdByUser,  DateTime globalCreatedAt, ITransaction transaction, Guid inTheme = new Guid())
        {
            var where = new Dictionary<string, object>
            {
                { "resource", FormatGuid(resource)},
                { "selbeto", FormatGuid(selbetoLocalUrn)},
                {"created_by_user", FormatGuid(createdByUser)},
            };

            if (inTheme != Guid.Empty) where.Add("in_theme", FormatGuid(inTheme));

            transaction.Add(BuildUpdateQuery("associations",
                new Dictionary<string, object>
                {
                    {"global_last_created_at", FormatDateTime(globalCreatedAt)}
                },
            where));

        }

        /// <summary>
        /// Looks up one association by resource, selbeto and user, plus theme when given.
        /// </summary>
        public AssociationStruct Get(Guid resource, Guid selbetoLocalUrn, Guid createdByUser, IQueryExecutor queryExecutor, Guid inTheme = new Guid())
        {
            var where = new Dictionary<string, object>
            {
                {"resource", FormatGuid(resource)},
                {"selbeto", FormatGuid(selbetoLocalUrn)},
                {"created_by_user", FormatGuid(createdByUser)}
            };

            if (inTheme != Guid.Empty) where.Add("in_theme", FormatGuid(inTheme));

            var results = queryExecutor.AddWithResult(BuildSelectQuery("associations", null, where));
            // A row is mapped only when exactly one comes back. Zero rows, or two rows (for
            // example the same user linking the pair in two themes with inTheme omitted), both
            // yield AssociationStruct.MakeAssociation().
            return results.Count == 1 ? DbDicToStruct(results.First()) : AssociationStruct.MakeAssociation();
        }

        public IEnumerable<AssociationStruct> GetAllAssociationsFromResource(Guid resource, IQueryExecutor queryExecutor, Guid createdByUser = new Guid(), List<Guid> inThemes = null)
        {
            Dictionary<string, object> where = new Dictionary<string, object>
            {
                {"resource", FormatGuid(resource)},
            };
            // An empty createdByUser leaves the user filter out, so associations by all users of
            // the resource are returned.
            if (createdByUser != Guid.Empty) where.Add("created_by_user", FormatGuid(createdByUser));

            Tuple<string, List<object>> whereInTheme = null;
            // The theme condition on in_theme is built only for a non-empty list. Null or empty
            // means no theme restriction.
            if (inThemes != null && inThemes.Any())
            { 

                whereInTheme = new Tuple<string, List<object>>("in_theme",
                    new List<object>{ inThemes.Select(FormatGuid).ToList()});
            }
            return queryExecutor.AddWithResult(BuildSelectQuery("associations", null, where, new List<string> { "resource" }, whereInTheme)).Select(
                DbDicToStruct).ToList();
        }

        /// <summary>
        /// Get all the associations of the given resources, optionally only those that a certain author made
        /// </summary>
        public List<AssociationStruct> GetAllAssociationsFromResources(IEnumerable<Guid> resources, IQueryExecutor queryExecutor, Guid createdByUser = new Guid(), List<Guid> inThemes = null)
        {
            // The where dictionary stays null when no user is given, so the only filters are the
            // resource list and the optional theme list.
            Dictionary<string, object> where = null;
            if(createdByUser != Guid.Empty) where = new Dictionary<string, object>
            {
                {"created_by_user", FormatGuid(createdByUser)},
            };

            // Every requested resource guid is formatted and handed over as the resource
            // condition.
            var andWhere = new Tuple<string, List<object>>("resource", new List<object>
            {
                resources.Select(FormatGuid).ToList()
            });

            Tuple<string, string, List<object>> orWhere = null;
            // The theme list is passed as an extra condition joined with " AND ". It is only
            // present when at least one theme is given.
            if (inThemes != null && inThemes.Any()) orWhere = new Tuple<string, string, List<object>>(" AND ", "in_theme",
                new List<object> {inThemes.Select(FormatGuid).ToList()});

            return queryExecutor.AddWithResult(BuildSelectQuery("associations", null, where, new List<string> { "resource" }, andWhere, orWhere)).Select(
                DbDicToStruct).ToList();
        }



        /// <summary>
        /// find resources according to the associations list
        /// </summary>
        public List<ResourceStructAndAssociations> Find(IQueryExecutor queryExecutor, List<Guid> selbetoUrnList, LogicalOperatorEnum logicalOperator, Guid authorFilterMe, List<Guid> authorFilterMyThemes, Guid andFetchAssociationCreatedByUser, ResourcesController.ActorTypeEnum actorType, List<Guid> resourcesList = null)
        {
            string q = "";
            var dic = new Dictionary<string, object>();
            string w = "";


            // The author filter has three forms. The first, with both a user and themes, matches
            // rows created by that user or placed in any of the themes. For example, user U and
            // themes T1, T2 give created_by_user = 'U' OR in_theme IN ('T1','T2').
            if (authorFilterMe != Guid.Empty && authorFilterMyThemes != null && authorFilterMyThemes.Count > 0)
            {

                // The dic entries hold the same values that are spliced into the SQL text above.
                dic.Add("authorFilterMe", authorFilterMe);

                for (int i = 0; i < authorFilterMyThemes.Count; i++)
                {
                    dic.Add("authorFilterMyThemes" + i, authorFilterMyThemes[i]);
                }

                w = " AND ( created_by_user = '" + authorFilterMe + "'" +
                    " OR in_theme IN ('" + string.Join("','", authorFilterMyThemes) + "') ) ";

            }
            else if (authorFilterMe != Guid.Empty)
            {
                // Only a user is given, so the filter matches rows created by that user.
                dic.Add("authorFilterMe", authorFilterMe);
                w = " AND created_by_user = '" + authorFilterMe + "' ";
            }
            else if (authorFilterMe == Guid.Empty && authorFilterMyThemes != null && authorFilterMyThemes.Count == 1)
            {
                // With no user, a theme filter is applied only when exactly one theme is given.
                // Two or more themes without a user add no author filter at all.
                dic.Add("authorFilterMe", authorFilterMyThemes.First());
                w = " AND in_theme = '" + authorFilterMyThemes.First() + "' ";
            }



            // DISTINCT is needed because the join yields one row per association. A resource
            // matched through three selbetos would otherwise come back three times.
            q = "SELECT DISTINCT r.local_urn, r.type, r.title\r\n" +
                    "                    FROM resources as r \r\n" +
                    "                    JOIN associations as a ON a.resource = r.local_urn ";


            // The selbeto condition opens the WHERE clause and the bracket that the resource-list
            // condition may extend. It matches a resource carrying any of the listed selbetos,
            // whatever the logical operator.
            if (selbetoUrnList.Count > 0)
                q += " WHERE (a.selbeto IN ('" + string.Join("','", selbetoUrnList) + "') ";

            // The logical operator joins the tag condition to the resource-list condition. With no
            // tags, the resource list opens the WHERE clause on its own. The two are bracketed, so
            // the author filter applies to both.
            if (resourcesList != null && resourcesList.Count > 0)
                q += (selbetoUrnList.Count > 0 ? " " + LogicalOperatorEnumValue.ToStringSql(logicalOperator) + " " : " WHERE (") + "r.local_urn IN ('" + string.Join("','", resourcesList) + "') ";
            // The bracket is closed only when one of the two conditions opened it.
            if (selbetoUrnList.Count > 0 || (resourcesList != null && resourcesList.Count > 0))
                q += ") ";

            // The author filter is appended after the closing bracket. Rows are ordered by type,
            // which is what the next step splits on.
            q += w + " ORDER BY r.type; ";

            

            Logger.Log(LoggerMessageTypes.Info, "Gather Resource Set\n" + q);

           

            var results = queryExecutor.AddWithResult(q, dic);

            // Result rows are split by parsed resource type into URL and file urns. Rows of any
            // other type are not expanded here and so produce no entry in the final list.
            var urls = results.Where(r => ResourceTypeEnumValue.ToEnum(int.Parse(r["type"].ToString())) == ResourceTypeEnum.Url).Select(u => u["local_urn"].ToString()).ToList();
            var files = results.Where(r => ResourceTypeEnumValue.ToEnum(int.Parse(r["type"].ToString())) == ResourceTypeEnum.File).Select(f => f["local_urn"].ToString()).ToList();

            var urlsStructs = new List<UrlStruct>();
            if(urls.Count > 0)
            {
                // Joins urls to resources on urls.resource = resources.local_urn, restricted to
                // the URL urns found above. Each row therefore carries both the URL columns and
                // the resource columns.
                var urlResults = queryExecutor.AddWithResult(BuildSelectJoinQuery("urls", "resources", "resource", "local_urn", false, new List<string> { "local_urn", "type", "title", "url", "resource" }, null, null, new Tuple<string, string, IEnumerable<object>>("AND", "resource", urls.Select(u => (object)u))));
                urlsStructs = urlResults
                    .Select(u =>
                        {
                            // The same joined row is mapped twice: once to the URL struct and once
                            // to its embedded resource struct.
                            var urlStruct = UrlsSqlitePersister.DbDicToStruct(u);
                            urlStruct.ResourceStruct = ResourcesSqlitePersister.DbDicToStruct(u);
                            return urlStruct;
                        }).ToList();
            }
            var fileStructs = new List<FileStruct>();
            if (files.Count > 0)
            {
                // Same join as for URLs, but against files, with the file's storage unit, relative
                // path and user columns included.
                var fileResults = queryExecutor.AddWithResult(BuildSelectJoinQuery("files", "resources", "resource", "local_urn", false, new List<string> { "local_urn", "type", "title", "storage_unit", "relative_path", "user", "resource" }, null, null, new Tuple<string, string, IEnumerable<object>>("AND", "resource", files.Select(f => (object)f))));
                fileStructs = fileResults
                    .Select(f =>
                    {
                        var fileStruct = FilesSqlitePersister.DbDicToStruct(f);
                        fileStruct.ResourceStruct = ResourcesSqlitePersister.DbDicToStruct(f);
                        return fileStruct;
                    }).ToList();
            }

            // dic is cleared after the search, and its values are not used again.
            dic.Clear();

            Dictionary<string, object> andFetchAssociationCreatedByUserClause = null;
            // When a user is given, only that user's associations are fetched for the found
            // resources. Otherwise all associations of those resources are fetched.
            if (andFetchAssociationCreatedByUser != Guid.Empty)
                andFetchAssociationCreatedByUserClause = new Dictionary<string, object>
                {
                    {"created_by_user", FormatGuid(andFetchAssociationCreatedByUser)}
                };

            // Associations are fetched for every urn returned by the search, including urns of
            // types that were not expanded.
            Tuple<string, List<object>> andWhere = new Tuple<string, List<object>>("resource", results.Select(r => r["local_urn"]).ToList());
            Tuple<string, string, List<object>> orWhere = null;
            var resultsAssociations = queryExecutor.AddWithResult(BuildSelectQuery("associations", null, andFetchAssociationCreatedByUserClause, null, andWhere, orWhere));
            var associationStructs = resultsAssociations.Select(DbDicToStruct).ToList();

            // The AND filter below runs in memory on the associations fetched above. The SQL IN
            // clause only ensures a resource has at least one listed selbeto. If
            // andFetchAssociationCreatedByUser was set, only that user's associations count toward
            // covering the list.
            var resourcesAndAssociations = BuildResourcesAndAssociations(urlsStructs, fileStructs, associationStructs, queryExecutor);

            // AND
            if (logicalOperator == LogicalOperatorEnum.And)
                resourcesAndAssociations = FilterAssociations(resourcesAndAssociations, selbetoUrnList);

            return resourcesAndAssociations;

        }

        /// <summary>
        /// Convert Db dictionary to struct
        /// </summary>
        private AssociationStruct DbDicToStruct(IReadOnlyDictionary<string, object> dic)
        {
            // Null or empty rows map to the MakeAssociation() default, the same value Get returns
            // when it finds no single match.
            AssociationStruct associationStruct = (dic == null || dic.Count == 0)
                ? AssociationStruct.MakeAssociation()
                : new AssociationStruct
                {
                    Resource =
                        MakeGuid(dic["resource"], "associations::resource", true),
                    Selbeto =
                        MakeGuid(dic["selbeto"], "associations::selbeto", true),
                    CreatedByUser = MakeGuid(dic["created_by_user"], "associations::created_by_user", true),
                    InTheme = MakeGuid(dic["in_theme"], "associations::in_theme", false),
                    LocalCreatedAt = (MakeDateTimeFromDb(dic["local_last_created_at"])),
                    GlobalCreatedAt = (MakeDateTimeFromDb(dic["global_last_created_at"]))
                };

            return associationStruct;
        }

        /// <summary>
        /// Create a list of ResourceStructAntAssociations. You can either provide a url list or a file list
        /// </summary>
        private List<ResourceStructAndAssociations> BuildResourcesAndAssociations(List<UrlStruct> urlStructs, List<FileStruct> fileStructs, List<AssociationStruct> associationStructs, IQueryExecutor queryExecutor)
        {
            // URL resources are added first and file resources after them, so the order from the
            // SQL ORDER BY is not kept across the two groups.
            var res = new List<ResourceStructAndAssociations>();
            // A null association list is treated as empty, so each resource still appears with no
            // associations.
            if (associationStructs == null) associationStructs = new List<AssociationStruct>();

            if (urlStructs != null && urlStructs.Count > 0)
                res = res.Concat(urlStructs.ConvertAll(urlStruct =>
                {
                    // Associations are matched to a resource by comparing their Resource guid with
                    // the resource's LocalUrn.
                    var associationsForResource = associationStructs.Count > 0 ? associationStructs.Where(a => a.Resource == urlStruct.LocalUrn).ToList() : new List<AssociationStruct>();

                        var association = new ResourceStructAndAssociations
                        {
                            ResourceStruct = urlStruct,
                            Associations = associationsForResource,
                            LastAssociationTimestamp = GetLastAssociation(urlStruct.LocalUrn, queryExecutor)
                        };

                    return association;

                })).ToList();
            if (fileStructs != null && fileStructs.Count > 0)
                res = res.Concat(fileStructs.ConvertAll(fileStruct =>
                {
                    var associationsForResource = associationStructs.Count > 0
                        ? associationStructs.Where(a => a.Resource == fileStruct.LocalUrn).ToList()
                        : new List<AssociationStruct>();

                    var association = new ResourceStructAndAssociations
                    {
                        ResourceStruct = fileStruct,
                        Associations = associationsForResource,
                        LastAssociationTimestamp = GetLastAssociation(fileStruct.LocalUrn, queryExecutor)
                    };

                    return association;

                })).ToList();
            return res;
        }

        /// <summary>
        /// filter associations for AND condition
        /// </summary>
        private List<ResourceStructAndAssociations> FilterAssociations(List<ResourceStructAndAssociations> resourcesAndAssociations, List<Guid> selbetoUrnList)
        {
            // Keeps a resource when the distinct selbetos it shares with the list number at least
            // the list's length. For example, with list {A, B}, a resource tagged {A, B, C} shares
            // 2 and is kept, while one tagged {A, C} shares 1 and is dropped.
            return resourcesAndAssociations.FindAll(r =>
            {
                var resourceTags = r.Associations.Select(a => a.Selbeto).ToList();
                var intersection = resourceTags.Intersect(selbetoUrnList);
                return intersection.Count() >= selbetoUrnList.Count;
            } );
        }




        /// <summary>
        /// Counts, per theme, the associations that use the given selbeto, and returns the counts
        /// sorted from highest to lowest. For example, theme X with 5 and theme Y with 2 gives X
        /// first.
        /// </summary>
        public IOrderedEnumerable<KeyValuePair<Guid, int>> GetUsageByThemeWithSelbeto(Guid selbeto, IQueryExecutor queryExecutor)
        {
            var dic = new Dictionary<Guid, int>();

			var results = queryExecutor.AddWithResult(BuildSelectQuery(
				"associations",
				new List<string>
				{
					"in_theme",
					"COUNT(resource) AS n"
				},
                new Dictionary<string, object>
                {
                    {"selbeto", FormatGuid(selbeto)}
                }, 
                null, null, null, false, new 
                List<string> { "in_theme" }));

			// No matching rows give null rather than an empty sequence, so callers must check for
			// null.
			if (results == null || results.Count == 0) return null;
            results.ForEach(
                r => dic.Add(MakeGuid(r["in_theme"], "associations::in_theme", true), int.Parse(r["n"].ToString())));

            return dic.OrderByDescending(i => i.Value);
        }

        /// <summary>
        /// Moves every association that uses this selbeto, across all resources and users, into the
        /// newOwner theme, in one update added to the transaction.
        /// </summary>
        public void ChangeAllAssociationsInThemeMadeWithSelbeto(Guid selbeto, Guid newOwner, ITransaction transaction)
        {
            transaction.Add(
                BuildUpdateQuery(
                    "associations",
                    new Dictionary<string, object>
                    {
                        {"in_theme", FormatGuid(newOwner)}
                    },
                    new Dictionary<string, object>
                    {
                        {"selbeto", FormatGuid(selbeto)}
                    }
                    ));
        }

        private DateTime GetLastAssociation(Guid resource, IQueryExecutor queryExecutor)
        {
            // Takes the maximum of each timestamp column over all of the resource's associations.
            var results = queryExecutor.AddWithResult(BuildSelectQuery("associations",
                new List<string>
                {
                    "MAX (local_last_created_at) as local_last_created_at","MAX (global_last_created_at) as global_last_created_at"
                }, new Dictionary<string, object>
                {
                     {"resource", FormatGuid(resource)},
                }));
            // When the query returns no row, DateTime.MinValue is returned.
            if (!results.Any()) return DateTime.MinValue;
            var localDateTime =  MakeDateTimeFromDb(results.First()["local_last_created_at"]);
            var globalDateTime = MakeDateTimeFromDb(results.First()["global_last_created_at"]);
            // Returns the later of the two maxima. For example, a local maximum at 10:00 and a
            // global maximum at 09:30 give 10:00. When they are equal, the global value is
            // returned.
            return localDateTime.CompareTo(globalDateTime) > 0 ? localDateTime : globalDateTime ;
        }
    }
}

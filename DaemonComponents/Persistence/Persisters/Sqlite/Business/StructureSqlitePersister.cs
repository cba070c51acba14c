/*
 * Reads and writes two SQLite tables. The structures table holds one row per pair of host
 * container and hosted entity, with creation metadata. The layout_data table holds one row per
 * layout property of such a pair under a host container layout type. Writers hand insert, update
 * and delete statements to an IQueryExecutor or ITransaction. Readers send selects through
 * AddWithResult and turn each row's column dictionary into a StructureStruct or LayoutDataStruct.
 * Layout data is flattened into property and value rows on write and regrouped on read, so the
 * read loops depend on the rows of one group arriving next to each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Common.Persistence.Sqlite;
using Selbeto.Data.Enums;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    public class StructureSqlitePersister : BaseSqlitePersister, IStructurePersister
    {
        /// <summary>
        /// Static, so all instances share whichever logger the most recently constructed instance
        /// received.
        /// </summary>
        private static ILogger _logger;

        /// <summary>
        /// The logger goes to the base persister as well as into the shared static field.
        /// </summary>
        public StructureSqlitePersister(ILogger logger) : base(logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Hands one insert for the pair to the executor and reads nothing back; the gesture string
        /// is stored as passed.
        /// </summary>
        public void Create(
            Guid hostContainerUrn,
            Guid hostedEntityUrn,
            ContainerLayoutTypeEnum hostedEntityLayoutType,
            DateTime localDateTime,
            DateTime globalDateTime,
            Guid byUser,
            Guid inTheme,
            string gesture,
            Guid actingInTheNameOf,
            IQueryExecutor queryExecutor)
        {
            // ContainerLayoutTypeEnum.Uninitialized is written as NULL instead of its name. DbDicToStruct
            // turns NULL back into None.
            var insertDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn)},
                {"hosted_entity", FormatGuid(hostedEntityUrn)},
                {"hosted_entity_layout_type", hostedEntityLayoutType == ContainerLayoutTypeEnum.Uninitialized ? (object)null : hostedEntityLayoutType.ToString()},
                {"local_created_at", FormatDateTime(localDateTime)},
                {"global_created_at", FormatDateTime(globalDateTime)},
                {"created_by_user", FormatGuid(byUser)},
                {"created_in_theme", FormatGuid(inTheme)},
                {"gesture", gesture},
                {"acting_in_the_name_of", FormatGuid(actingInTheNameOf)}
            };

            queryExecutor.Add(BuildInsertQuery("structures", insertDic));
        }

        /// <summary>
        /// Removes only the structures row of this pair; its layout_data rows stay until
        /// DeleteLayoutData or DeleteLayoutDataSpace removes them.
        /// </summary>
        public void Delete(
            Guid hostContainerUrn,
            Guid hostedEntityUrn,
            IQueryExecutor queryExecutor)
        {
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn)},
                {"hosted_entity", FormatGuid(hostedEntityUrn)}
            };

            queryExecutor.Add(BuildDeleteQuery("structures", whereDic));
        }

        /// <summary>
        /// Filters on the hosted entity alone, so the entity leaves every host container at once;
        /// layout_data is untouched, and DeleteAllLayoutData is the matching call for it.
        /// </summary>
        public void Delete(
            Guid hostedEntityUrn,
            IQueryExecutor queryExecutor)
        {
            var whereDic = new Dictionary<string, object>
            {
                {"hosted_entity", FormatGuid(hostedEntityUrn)}
            };

            queryExecutor.Add(BuildDeleteQuery("structures", whereDic));
        }

        /// <summary>
        /// Clears every structures row under one host container; DeleteAllLayoutDataInSpace does
        /// the same for layout_data.
        /// </summary>
        public void DeleteAllInSpace(
            Guid hostContainer,
            ITransaction transaction)
        {
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainer)}
            };
            transaction.Add(BuildDeleteQuery("structures", whereDic));
        }

        /// <summary>
        /// Loads every structure and attaches all of its layout data, issuing one extra layout_data
        /// select for each structure row.
        /// </summary>
        public IEnumerable<StructureStruct> GetAll(IQueryExecutor queryExecutor)
        {
            var s = queryExecutor.AddWithResult(BuildSelectQuery("structures")).Select(DbDicToStruct).ToList();

            // The final ToList runs every GetAllLayoutData call before returning, so enumerating
            // the result later issues no queries. Each field is copied into a new StructureStruct
            // carrying the loaded list.
            return s.Select(structure => new
            {
                structure,
                layoutDataList = GetAllLayoutData(structure.HostContainer, structure.HostedEntity, queryExecutor)
            }).Select(a => new StructureStruct
            {
                HostContainer = a.structure.HostContainer,
                HostedEntity = a.structure.HostedEntity,
                HostedEntityLayoutType = a.structure.HostedEntityLayoutType,
                LocalCreatedAt = a.structure.LocalCreatedAt,
                GlobalCreatedAt = a.structure.GlobalCreatedAt,
                CreatedByUser = a.structure.CreatedByUser,
                CreatedInTheme = a.structure.CreatedInTheme,
                Gesture = a.structure.Gesture,
                ActingInTheNameOf = a.structure.ActingInTheNameOf,
                HostedEntityLayoutData = a.layoutDataList
            }).ToList();
        }

        /// <summary>
        /// Returns the entity's rows across all host containers without loading layout data;
        /// HostedEntityLayoutData keeps whatever DbDicToStruct leaves in it.
        /// </summary>
        public List<StructureStruct> GetAll(
            Guid hostedEntityUrn,
            IQueryExecutor queryExecutor)
        {
            const string table = "structures";
            Dictionary<string, object> whereDic = new Dictionary<string, object>();
            whereDic.Add("hosted_entity", FormatGuid(hostedEntityUrn));

            return queryExecutor.AddWithResult(BuildSelectQuery(table, null, whereDic)).Select(DbDicToStruct).ToList();
        }

        /// <summary>
        /// Maps one structures row to a StructureStruct, or returns StructureStruct.MakeStructure()
        /// when given null, which is how GetStructure reports a missing or ambiguous match.
        /// </summary>
        private static StructureStruct DbDicToStruct(Dictionary<string, object> dic)
        {
            // Every listed column must be in the row, since the dictionary indexer throws for an
            // absent key. A NULL layout type becomes Uninitialized, mirroring Create; any other
            // text goes through ContainerLayoutTypeEnumValues.ToEnum.
            var structure = dic == null
                ? StructureStruct.MakeStructure()
                : new StructureStruct
                {
                    HostContainer = MakeGuid(dic["host_container"], "structures::host_container"),
                    HostedEntity = MakeGuid(dic["hosted_entity"], "structures::hosted_entity"),
                    HostedEntityLayoutType =
                        dic["hosted_entity_layout_type"] == null
                            ? ContainerLayoutTypeEnum.Uninitialized
                            : ContainerLayoutTypeEnumValues.ToEnum(dic["hosted_entity_layout_type"].ToString()),
                    LocalCreatedAt = MakeDateTimeFromDb(dic["local_created_at"]),
                    GlobalCreatedAt = MakeDateTimeFromDb(dic["global_created_at"]),
                    CreatedInTheme = MakeGuid(dic["created_in_theme"], "structures::created_in_theme"),
                    CreatedByUser = MakeGuid(dic["created_by_user"], "structures::created_by_user"),
                    Gesture = dic["gesture"].ToString(),
                    ActingInTheNameOf = MakeGuid(dic["acting_in_the_name_of"], "structures::acting_in_the_name_of")
                };

            return structure;
        }

        /// <summary>
        /// Lists the entities hosted by one container. hosted_entity is named in the list passed as
        /// the second BuildSelectQuery argument, and only that column is read from each row.
        /// </summary>
        public List<Guid> GetAllEntityLocalUrn(Guid hostContainer, IQueryExecutor queryExecutor)
        {
            const string table = "structures";
            var joinColumnNames = new List<string>{ "hosted_entity" };
            Dictionary<string, object> whereDic = new Dictionary<string, object>();
            whereDic.Add("host_container", FormatGuid(hostContainer));
        
            return queryExecutor.AddWithResult(
                    BuildSelectQuery(table, joinColumnNames, whereDic))
                .Select(r => MakeGuid(r["hosted_entity"], "StructurePersister::GetAllEntityLocalUrn", true))
                .ToList();
        }

        /// <summary>
        /// Reads the type through GetStructure, so a missing pair, or one matching several rows,
        /// yields the layout type of the MakeStructure default.
        /// </summary>
        public ContainerLayoutTypeEnum GetLayoutType(Guid hostContainerUrn, Guid hostedEntityUrn, IQueryExecutor queryExecutor)
        {
            return GetStructure(hostContainerUrn, hostedEntityUrn, queryExecutor).HostedEntityLayoutType;
        }

        public StructureStruct GetStructure(Guid hostContainerUrn, Guid hostedEntityUrn, IQueryExecutor queryExecutor)
        {
            const string table = "structures";
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn) },
                {"hosted_entity", FormatGuid(hostedEntityUrn) }
            };
            var query = BuildSelectQuery(table, null, whereDic);
            var tmp = queryExecutor.AddWithResult(query);
            // Exactly one row is required. With zero rows, or with two matching rows, sys is null
            // and the caller gets the MakeStructure default rather than an exception.
            var sys = tmp.Count == 1 ? tmp.First() : null;

            return DbDicToStruct(sys);
        }

        /// <summary>
        /// The attached list always holds exactly one entry, which is the MakeLayoutData default
        /// when no layout_data rows match. It is attached even when the structure itself was not
        /// found.
        /// </summary>
        public StructureStruct GetStructureAndLayoutData(Guid hostContainerUrn, Guid hostedEntityUrn,
            ContainerLayoutTypeEnum hostContainerLayoutType, IQueryExecutor queryExecutor)
        {
            var structure = GetStructure(hostContainerUrn, hostedEntityUrn, queryExecutor);
            var layoutData = GetLayoutData(hostContainerUrn, hostedEntityUrn, hostContainerLayoutType, queryExecutor);
            structure.HostedEntityLayoutData = new List<LayoutDataStruct>
            {
                layoutData
            };

            return structure;
        }

        public bool ContainsEntity(Guid hostContainerUrn, Guid hostedEntityUrn, IQueryExecutor queryExecutor) 
        {
            const string table = "structures";
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn) },
                {"hosted_entity", FormatGuid(hostedEntityUrn) }
            };
            var query = BuildSelectQuery(table, null, whereDic);
            var tmp = queryExecutor.AddWithResult(query);

            // Unlike GetStructure, any positive count counts as contained, so duplicate rows still
            // give true.
            return tmp.Count > 0;
        }

        /// <summary>
        /// Collapses all property rows of one pair and layout type into one dictionary. Timestamps
        /// are taken from the first row; CreateLayoutData and SetLayoutDataGlobalUpdatedAt write
        /// the same values to every row of such a group.
        /// </summary>
        public LayoutDataStruct GetLayoutData(Guid hostContainerUrn, Guid hostedEntityUrn, ContainerLayoutTypeEnum hostContainerLayoutType, IQueryExecutor queryExecutor)
        {
            var tmpLayoutData = LayoutDataStruct.MakeLayoutData();
            const string table = "layout_data";
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn)},
                {"hosted_entity", FormatGuid(hostedEntityUrn)},
                {"host_container_layout_type", hostContainerLayoutType.ToString()}
            };
            var query = BuildSelectQuery(table, null, whereDic);
            var tmp = queryExecutor.AddWithResult(query);
            // With no rows the caller gets the unchanged MakeLayoutData default, not null.
            if (tmp.Count == 0) return tmpLayoutData;

            var dic = new Dictionary<string, int>();
            // A property name repeated in the group makes Dictionary.Add throw, and a non-integer
            // value makes int.Parse throw. For example, rows (width, "120") and (height, "40")
            // give {width: 120, height: 40}.
            tmp.ForEach(d => dic.Add(d["property"].ToString(), int.Parse(d["value"].ToString())));

            tmpLayoutData.LayoutDataProperties = dic;
            tmpLayoutData.LocalUpdatedAt = MakeDateTimeFromDb(tmp.First()["local_updated_at"]);
            tmpLayoutData.GlobalUpdatedAt = MakeDateTimeFromDb(tmp.First()["global_updated_at"]);

            return tmpLayoutData;
        }

        /// <summary>
        /// Returns one LayoutDataStruct per host container and layout type under which the entity
        /// has layout data. Each struct records the layout type but not the container.
        /// </summary>
        public List<LayoutDataStruct> GetAllLayoutData(Guid hostedEntity, IQueryExecutor queryExecutor)
        {
            var list = new List<LayoutDataStruct>();
            const string table = "layout_data";
            var where = new Dictionary<string, object>
            {
                {"hosted_entity", FormatGuid(hostedEntity)}
            };
            var joinColumnNames = new List<string>{ "host_container" };
            // host_container goes in the fourth BuildSelectQuery argument, the position the other
            // GetAllLayoutData overload names orderByColumnNames. The grouping loop below relies
            // on rows of one container and type being adjacent.
            var query = BuildSelectQuery(table, null, where, joinColumnNames);
            var tmp = queryExecutor.AddWithResult(query);
            // No rows give a fresh empty list.
            if (tmp.Count == 0) return new List<LayoutDataStruct>();

            var dic = new Dictionary<string, int>();
            var tmpLayoutData = LayoutDataStruct.MakeLayoutData();
            var prevHostContainer = Guid.Empty;
            var prevHostContainerLayoutType = ContainerLayoutTypeEnum.Uninitialized;

            var hostContainer = Guid.Empty;
            var hostContainerLayoutType = ContainerLayoutTypeEnum.Uninitialized;
            // Rows in the order (C1, T, a=1), (C1, T, b=2), (C2, T, a=5) yield two structs: {a:1,
            // b:2} and {a:5}. If a container and type pair reappears after another group, it opens
            // a further struct instead of merging back.
            foreach (var dbDic in tmp)
            {
                hostContainer = MakeGuid(dbDic["host_container"], "GetAllLayoutData", true);
                hostContainerLayoutType = dbDic["host_container_layout_type"] == null
                    ? ContainerLayoutTypeEnum.Uninitialized
                    : ContainerLayoutTypeEnumValues.ToEnum(dbDic["host_container_layout_type"].ToString());
                if ((hostContainer == prevHostContainer) &&
                    (hostContainerLayoutType == prevHostContainerLayoutType))
                {
                    // Within a group the property lands in the struct already in the list, because
                    // dic and that struct's LayoutDataProperties are the same dictionary object.
                    dic.Add(dbDic["property"].ToString(), int.Parse(dbDic["value"].ToString()));
                }
                else
                {
                    // A new group starts a new struct; the rows that follow in the group add to
                    // its dictionary.
                    dic = new Dictionary<string, int>();
                    tmpLayoutData = LayoutDataStruct.MakeLayoutData();
                    dic.Add(dbDic["property"].ToString(), int.Parse(dbDic["value"].ToString()));
                    tmpLayoutData.LayoutDataProperties = dic;
                    tmpLayoutData.HostContainerLayoutType = hostContainerLayoutType;
                    tmpLayoutData.LocalUpdatedAt = MakeDateTimeFromDb(dbDic["local_updated_at"]);
                    tmpLayoutData.GlobalUpdatedAt = MakeDateTimeFromDb(dbDic["global_updated_at"]);
                    list.Add(tmpLayoutData);

                    // The previous keys change only when a group opens; inside a group they
                    // already equal the current ones.
                    prevHostContainerLayoutType = hostContainerLayoutType;
                    prevHostContainer = hostContainer;
                }
            }

            return list;
        }

        /// <summary>
        /// Removes the entity from every host container that the containers table lists with
        /// theme_space_visibility equal to the text "3". It uses one raw statement with numbered
        /// placeholders: $0 for the entity and $1 for the visibility.
        /// </summary>
        public void DeleteEntityFromAllPublicSpaces(Guid entityLocalUrn, ITransaction transaction)
        {
            string query = "DELETE FROM structures WHERE host_container IN " +
                "(SELECT local_urn FROM containers WHERE theme_space_visibility=$1) AND hosted_entity=$0";
            var dic = new Dictionary<string, object>
            {
                {"$0", FormatGuid(entityLocalUrn)},
                {"$1", 3.ToString() }
            };

            // The statement and its parameter dictionary reach the transaction as a tuple of SQL
            // text and values.
            transaction.Add(new Tuple<string, Dictionary<string, object>>(query, dic));
        }

        /// <summary>
        /// Overwrites only global_created_at of one structures row; local_created_at keeps what
        /// Create or SetCreatedBy wrote.
        /// </summary>
        public void SetStructureGlobalCreatedAt(Guid hostContainerUrn, Guid hostedEntityUrn, DateTime globalCreatedAt,
            ITransaction transaction)
        {
            var table = "structures";
            var setDic = new Dictionary<string, object>
            {
                {"global_created_at", FormatDateTime(globalCreatedAt)}
            };
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn)},
                {"hosted_entity", FormatGuid(hostedEntityUrn)}
            };
            transaction.Add(BuildUpdateQuery(table, setDic, whereDic));
        }

        /// <summary>
        /// Updates every property row of the pair under that layout type, since each property is
        /// its own layout_data row; the type is matched by its name as text.
        /// </summary>
        public void SetLayoutDataGlobalUpdatedAt(Guid hostContainerUrn, Guid hostedEntityUrn, ContainerLayoutTypeEnum hostContainerLayoutType ,DateTime globalUpdatedAt, ITransaction transaction)
        {
            var table = "layout_data";
            var setDic = new Dictionary<string, object>
            {
                {"global_updated_at", FormatDateTime(globalUpdatedAt)}
            };
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn)},
                {"hosted_entity", FormatGuid(hostedEntityUrn)},
                {"host_container_layout_type", hostContainerLayoutType.ToString()}
            };

            transaction.Add(BuildUpdateQuery(table, setDic, whereDic));
        }

        /// <summary>
        /// Rewrites the creator fields of an existing row. updatedByUser goes to created_by_user,
        /// updatedInTheme to created_in_theme and localUpdatedAt to local_created_at, while
        /// global_created_at is left alone.
        /// </summary>
        public void SetCreatedBy(Guid hostContainerUrn, Guid hostedEntityUrn, Guid updatedByUser, DateTime localUpdatedAt,
            Guid updatedInTheme, ITransaction transaction)
        {
            const string table = "structures";
            var setDic = new Dictionary<string, object>
            {
                {"created_by_user", FormatGuid(updatedByUser)},
                {"created_in_theme", FormatGuid(updatedInTheme)},
                {"local_created_at", FormatDateTime(localUpdatedAt)}
            };
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn) },
                {"hosted_entity", FormatGuid(hostedEntityUrn) }
            };
            transaction.Add(BuildUpdateQuery(table, setDic, whereDic));
        }

        /// <summary>
        /// Changes only acting_in_the_name_of for the pair, through the transaction.
        /// </summary>
        public void SetActingInTheNameOf(Guid hostContainerUrn, Guid hostedEntityUrn, Guid actingInTheNameOf,
            ITransaction transaction)
        {
            const string table = "structures";
            var setDic = new Dictionary<string, object>
            {
                {"acting_in_the_name_of", FormatGuid(actingInTheNameOf)}
            };
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn) },
                {"hosted_entity", FormatGuid(hostedEntityUrn) }
            };

            transaction.Add(BuildUpdateQuery(table, setDic, whereDic));
        }

        /// <summary>
        /// Changes only the gesture for the pair; the string is stored as passed.
        /// </summary>
        public void SetGesture(Guid hostContainerUrn, Guid hostedEntityUrn, string gesture, ITransaction transaction)
        {
            const string table = "structures";
            var setDic = new Dictionary<string, object>
            {
                {"gesture", gesture}
            };
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn) },
                {"hosted_entity", FormatGuid(hostedEntityUrn) }
            };
            transaction.Add(BuildUpdateQuery(table, setDic, whereDic));
        }

        /// <summary>
        /// Replaces one pair's layout data for one layout type. The delete is added before the
        /// inserts on the same transaction, which CreateLayoutData receives as its executor.
        /// Without the delete, the new rows would sit beside the old ones, and a property written
        /// twice would make the reads' Dictionary.Add throw. An empty dictionary leaves that type
        /// with no rows.
        /// </summary>
        public void UpdateLayoutData(Guid hostContainerUrn, Guid hostedEntityUrn,
            ContainerLayoutTypeEnum layoutType, Dictionary<string, int> layoutDataProperties, DateTime localUpdatedAt,
            DateTime globalUpdatedAt, ITransaction transaction)
        {
            DeleteLayoutDataSpace(hostContainerUrn, hostedEntityUrn, layoutType, transaction);
            CreateLayoutData(hostContainerUrn, hostedEntityUrn, layoutType, layoutDataProperties,
                localUpdatedAt, globalUpdatedAt, transaction);
        }

        /// <summary>
        /// Returns one struct per layout type of the pair. Rows are ordered by
        /// host_container_layout_type, so each type's rows arrive together.
        /// </summary>
        public List<LayoutDataStruct> GetAllLayoutData(Guid hostContainerUrn, Guid hostedEntityUrn, IQueryExecutor queryExecutor)
        {
            var list = new List<LayoutDataStruct>();
            const string table = "layout_data";
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn)},
                {"hosted_entity", FormatGuid(hostedEntityUrn)}
            };
            var orderByColumnNames = new List<string>
            {
                "host_container_layout_type"
            };

            var tmp = queryExecutor.AddWithResult(BuildSelectQuery(table, null, whereDic, orderByColumnNames));

            var tmpLayoutData = LayoutDataStruct.MakeLayoutData();
            // prevObject starts at Uninitialized, so the first typed row opens a group. The check
            // below keeps the initial placeholder struct out of the list.
            var prevObject = ContainerLayoutTypeEnum.Uninitialized;
            foreach (var dic in tmp)
            {
                var currObject = dic["host_container_layout_type"] == null
                    ? ContainerLayoutTypeEnum.Uninitialized
                    : ContainerLayoutTypeEnumValues.ToEnum(dic["host_container_layout_type"].ToString());
                // For ordered rows (T1, a), (T1, b), (T2, c), the T1 struct is listed when the T2
                // row arrives. T2 is still open when the loop ends.
                if (currObject != prevObject)
                {
                    if (prevObject != ContainerLayoutTypeEnum.Uninitialized)
                            list.Add(tmpLayoutData);
                    prevObject = currObject;
                    tmpLayoutData = LayoutDataStruct.MakeLayoutData();
                    tmpLayoutData.LayoutDataProperties.Add(dic["property"].ToString(), int.Parse(dic["value"].ToString()));
                    tmpLayoutData.HostContainerLayoutType = currObject;
                    tmpLayoutData.LocalUpdatedAt = MakeDateTimeFromDb(dic["local_updated_at"]);
                    tmpLayoutData.GlobalUpdatedAt = MakeDateTimeFromDb(dic["global_updated_at"]);
                }
                else
                {
                    tmpLayoutData.LayoutDataProperties.Add(dic["property"].ToString(), int.Parse(dic["value"].ToString()));
                }
            }

            // The last open group is never listed inside the loop, so it is added here.
            if (tmpLayoutData.LayoutDataProperties != null)
                list.Add(tmpLayoutData);

            return list;
        }

        /// <summary>
        /// Writes one layout_data row per dictionary entry, all sharing key, layout type and
        /// timestamps. An empty dictionary writes nothing, and a null one makes the foreach throw.
        /// Uninitialized is stored as NULL, as in Create.
        /// </summary>
        private void CreateLayoutData(Guid hostContainerUrn, Guid hostedEntityUrn, ContainerLayoutTypeEnum layoutType,
            Dictionary<string, int> layoutDataProperties, DateTime localUpdatedAt, DateTime globalUpdatedAt,
            IQueryExecutor queryExecutor)
        {
            const string table = "layout_data";
            foreach (var pair in layoutDataProperties)
            {
                var insertDic = new Dictionary<string, object>
                {
                    {"host_container", FormatGuid(hostContainerUrn)},
                    {"hosted_entity", FormatGuid(hostedEntityUrn)},
                    {"host_container_layout_type", layoutType == ContainerLayoutTypeEnum.Uninitialized ? (object)null : layoutType.ToString()},
                    {"property", pair.Key},
                    {"value", pair.Value},
                    {"local_updated_at", FormatDateTime(localUpdatedAt)},
                    {"global_updated_at", FormatDateTime(globalUpdatedAt)}
                };
                queryExecutor.Add(BuildInsertQuery(table, insertDic));
            }
        }

        /// <summary>
        /// Deletes one pair's rows for one layout type, matching the type by its name as text.
        /// </summary>
        public void DeleteLayoutDataSpace(Guid hostContainerUrn, Guid hostedEntityUrn, ContainerLayoutTypeEnum hostContainerLayoutType,
            ITransaction transaction)
        {
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn)},
                {"hosted_entity", FormatGuid(hostedEntityUrn)},
                {"host_container_layout_type", hostContainerLayoutType.ToString()}
            };

            transaction.Add(BuildDeleteQuery("layout_data", whereDic));
        }

        /// <summary>
        /// Deletes the pair's rows under every layout type.
        /// </summary>
        public void DeleteLayoutData(Guid hostContainerUrn, Guid hostedEntityUrn, ITransaction transaction)
        {
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainerUrn)},
                {"hosted_entity", FormatGuid(hostedEntityUrn)}
            };

            transaction.Add(BuildDeleteQuery("layout_data", whereDic));
        }

        /// <summary>
        /// Deletes the entity's layout rows under every host container.
        /// </summary>
        public void DeleteAllLayoutData(Guid hostedEntityUrn, ITransaction transaction)
        {
            var whereDic = new Dictionary<string, object>
            {
                {"hosted_entity", FormatGuid(hostedEntityUrn)}
            };

            transaction.Add(BuildDeleteQuery("layout_data", whereDic));
        }

        /// <summary>
        /// Deletes the layout rows of every entity hosted by one container.
        /// </summary>
        public void DeleteAllLayoutDataInSpace(Guid hostContainer, ITransaction transaction)
        {
            var whereDic = new Dictionary<string, object>
            {
                {"host_container", FormatGuid(hostContainer)}
            };
            transaction.Add(BuildDeleteQuery("layout_data", whereDic));
        }
    }
}

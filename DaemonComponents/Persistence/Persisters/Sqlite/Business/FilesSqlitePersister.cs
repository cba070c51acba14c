/*
 * Stores file records as a specialization of resources: each file has a row in the base resource
 * tables, written and read through the inherited resource persister, plus a row in the files table
 * whose resource column holds the same local id. Writes are queued on a caller-supplied
 * transaction, with the base resource before the files row. Reads fetch both sides separately and
 * join them in memory, checking that the ids match before attaching the resource data to the file.
 * Lookups that find no files row return the empty struct from MakeFileStruct rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using Common.Persistence.Sqlite.Exceptions;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using Selbeto.Data.Enums;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    public class FilesSqlitePersister : ResourcesSqlitePersister, IFilePersister
    {
        public FilesSqlitePersister(ILogger logger) : base(logger)
        {
        }

        /// <summary>
        /// The base resource row is queued before the files row, which refers to it through the
        /// same localUrn in its resource column; title goes only to the base resource.
        /// </summary>
        public void Create(Guid localUrn, Guid globalUrn, string relativePath, string storageUnit, Guid userUrn, ITransaction transaction, string title = "")
        {
            Create(localUrn, globalUrn, ResourceTypeEnum.File, transaction, title);
            transaction.Add(
                BuildInsertQuery("files", new Dictionary<string, object>
                {
                    {"resource", FormatGuid(localUrn)},
                    {"relative_path", relativePath},
                    {"storage_unit", storageUnit},
                    {"user", FormatGuid(userUrn)}
                }));
        }

        public void Delete(Guid localUrn, ITransaction transaction)
        {
            // The base resource delete is queued before the files row delete, and both go onto the
            // same transaction.
            base.Delete(localUrn, transaction);
            transaction.Add(BuildDeleteQuery("files", new Dictionary<string, object>
            {
                {"resource", FormatGuid(localUrn)}
            }));
        }

        #region Gets

        public IEnumerable<FileStruct> GetAll(IQueryExecutor queryExecutor)
        {
            // Both lists are sorted by local id so that Zip below pairs each file with its own
            // resource; for example, 3 file-type resources and 2 files rows fail the count check
            // with the counts 3 and 2.
            var resources = GetAllByType(ResourceTypeEnum.File, queryExecutor).OrderBy(r => r.LocalUrn);
            var files = queryExecutor.AddWithResult(BuildSelectQuery("files")).Select(DbDicToStruct).OrderBy(u => u.LocalUrn);
            if (resources.Count() != files.Count())
                throw new SqlInheritanceConsistencyException("resources", "files", resources.Count(), files.Count());
            return files.Zip(resources, (u, r) =>
            {
                // Equal counts do not prove equal ids, so each pair is checked again here, and the
                // full resource then replaces the id-only placeholder built by DbDicToStruct.
                CheckInheritanceConsistency(r.LocalUrn, u.LocalUrn);
                u.ResourceStruct = r;
                return u;
            }).ToList();
        }

        public FileStruct Get(Guid localUrn, IQueryExecutor queryExecutor)
        {
            var resource = base.Get(localUrn, queryExecutor);
            var rows = queryExecutor.AddWithResult(BuildSelectQuery("files", null, new Dictionary<string, object>
            {
                {"resource", FormatGuid(localUrn)}
            }));
            // A resource may exist without a files row; in that case the empty struct is returned
            // and the resource already loaded is dropped.
            if (rows.Count == 0) return FileStruct.MakeFileStruct();

            var file = DbDicToStruct(rows.First());
            CheckInheritanceConsistency(resource.LocalUrn, file.LocalUrn);
            file.ResourceStruct = resource;
            return file;
        }

        /// <summary>
        /// Searches the files table first and then loads the resource for the id found, the reverse
        /// order of the id-based Get; when several rows match, only the first is used.
        /// </summary>
        public FileStruct Get(string relativePath, string storageUnit, Guid userUrn, IQueryExecutor queryExecutor)
        {
            var rows = queryExecutor.AddWithResult(BuildSelectQuery("files", null, new Dictionary<string, object>
            {
                {"storage_unit", storageUnit},
                {"relative_path", relativePath},
                {"user", FormatGuid(userUrn)}
            }));
            if (rows.Count == 0) return FileStruct.MakeFileStruct();
            var file = DbDicToStruct(rows.First());
            var resource = base.Get(file.LocalUrn, queryExecutor);
            CheckInheritanceConsistency(resource.LocalUrn, file.LocalUrn);
            file.ResourceStruct = resource;
            return file;
        }

        #endregion Gets

        #region Utils

        public static FileStruct DbDicToStruct(Dictionary<string, object> dic)
        {
            // Null or empty rows give the empty struct; otherwise all four columns must be
            // present, or the dictionary indexer throws a KeyNotFoundException. The ResourceStruct
            // built here holds only the id, and the Get methods replace it with the full resource.
            return dic == null || dic.Count == 0
                ? FileStruct.MakeFileStruct()
                : new FileStruct
                {
                    RelativePath = dic["relative_path"].ToString(),
                    StorageUnit = dic["storage_unit"].ToString(),
                    UserUrn = MakeGuid(dic["user"], "files::user"),
                    ResourceStruct = new ResourceStruct
                    {
                        LocalUrn = MakeGuid(dic["resource"], "files::resource")
                    }
                };
        }

        #endregion Utils

        #region Persisters

        public List<string> GetStorageUnitsByUser(Guid activeUserUrn, IQueryExecutor queryExecutor)
        {
            var storageUnits = new List<string>();
            // Selects only the storage_unit column, filtered to rows of the given user.
            var r = queryExecutor.AddWithResult(BuildSelectQuery("files", new[] { "storage_unit" }.ToList(),
                new Dictionary<string, object>
                {
                    {"user", FormatGuid(activeUserUrn)}
                },
                null,
                null,
                null,
                true));
            // With no rows the list stays empty, so callers get an empty list and never null.
            if (r.Count != 0)
                storageUnits.AddRange(r.Select(dic => dic["storage_unit"].ToString()));
            return storageUnits;
        }

        #endregion
    }
}

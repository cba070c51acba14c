/*
 * Stores URL resources in SQLite as two linked rows: a generic resources row written and read
 * through the inherited resource methods, and a urls row keyed by the same local urn that holds
 * the address. Create and Delete only queue statements on the caller's transaction, so nothing is
 * written until the caller executes it. The read methods load both halves, turn urls rows into
 * UrlStruct values through DbDicToStruct, check that the two halves agree with
 * CheckInheritanceConsistency, and attach the resource part to the result. A missing urls row
 * yields the struct from UrlStruct.MakeUrlStruct instead of an exception.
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
    public class UrlsSqlitePersister : ResourcesSqlitePersister, IUrlPersister
    {
        public UrlsSqlitePersister(ILogger logger) : base(logger)
        {
        }

        /// <summary>
        /// Inserts a new URL in the urls table
        /// </summary>
        public void Create(Guid localUrn, Guid globalUrn, string url, ITransaction transaction, string title = "")
        {
            // The base call queues the resources row with type Url and the title. The global urn
            // is stored only there, because the urls row has just the resource key and the
            // address.
            base.Create(localUrn, globalUrn, ResourceTypeEnum.Url, transaction, title);

            // The resource key is the local urn passed through FormatGuid, the same form the reads
            // use to filter and join, so a row written here can be found by Get.
            var headDico = new Dictionary<string, object>
            {
                {"url", url},
                {"resource", FormatGuid(localUrn)}
            };

            var queryTuple = BuildInsertQuery("urls",
                                               headDico);

            // The insert is only queued; the caller must execute the transaction for either row to
            // be written.
            transaction.Add(queryTuple);
        }

        /// <summary>
        /// Deletes the selected URL
        /// </summary>
        public void Delete(Guid localUrn, ITransaction transaction)
        {
            // Both deletes go into the one transaction in this order: the base resource delete
            // first, then the urls row matched on the formatted local urn.
            base.Delete(localUrn, transaction);

            var queryTuple = BuildDeleteQuery("urls",
                                               new Dictionary<string, object>
                                                      {
                                                          { "resource", FormatGuid(localUrn) }
                                                      });

            transaction.Add(queryTuple);
        }

        /// <summary>
        /// Gets all URLs from the urls / resources table
        /// </summary>
        public IEnumerable<UrlStruct> GetAll(IQueryExecutor queryExecutor)
        {
            // Both lists are sorted by LocalUrn so the Zip below pairs each resource with the urls
            // row of the same urn by position.
            var urls = GetAllByType(ResourceTypeEnum.Url, queryExecutor).OrderBy(r => r.LocalUrn);

            var urlsResources = queryExecutor.AddWithResult(BuildSelectQuery("urls"))
                .Select(DbDicToStruct)
                .OrderBy(u => u.LocalUrn);

            // A count mismatch, such as three Url resources but two urls rows, raises the
            // exception before any pairing, with both table names and counts passed to it.
            if(urls.Count() != urlsResources.Count())
            {
                throw new SqlInheritanceConsistencyException("resources", "urls", urls.Count(), urlsResources.Count());
            }

            // Zip pairs the lists position by position. With equal counts, resources [A, B]
            // against urls [A, C] gives the pair (B, C), which CheckInheritanceConsistency
            // receives. ToList runs every check before the method returns.
            return urlsResources.Zip(urls,
                                  (url, resource) =>
                                      {
                                          CheckInheritanceConsistency(resource.LocalUrn, url.LocalUrn);
                                          // The resource loaded from the resources table replaces
                                          // the resource part built by DbDicToStruct, which held
                                          // only the local urn.
                                          url.ResourceStruct = resource;
                                          return url;
                                      })
                .ToList();
        }

        /// <summary>
        /// Gets the URL with the given localUrn
        /// </summary>
        public UrlStruct Get(Guid localUrn, IQueryExecutor queryExecutor)
        {
            // The resource is fetched before the urls row. If no urls row exists, it is dropped
            // and the empty struct is returned.
            var resource = base.Get(localUrn, queryExecutor);

            var urls = queryExecutor.AddWithResult(BuildSelectQuery("urls",
                                                                           null,
                                                                           new Dictionary<string, object>
                                                                                 {
                                                                                     {
                                                                                         "resource",
                                                                                         FormatGuid(localUrn)
                                                                                     }
                                                                                 }
                                                                           ))
                .ToList();

            if (urls.Count == 0) return UrlStruct.MakeUrlStruct();
            // The urls table's resource column is its primary key, so at most one row matches and
            // First takes it.
            var urlStruct = DbDicToStruct(urls.First());
            CheckInheritanceConsistency(resource.LocalUrn, urlStruct.LocalUrn);

            urlStruct.ResourceStruct = resource;
            return urlStruct;
        }

        /// <summary>
        /// Gets the URL matching the given URL string
        /// </summary>
        public UrlStruct GetByUrl(string urlString, IQueryExecutor queryExecutor)
        {
            // The match on the address string is exact. The url column has no unique constraint,
            // so several rows can match, and only the first is used.
            var urls = queryExecutor.AddWithResult(
                BuildSelectQuery("urls",
                                  null,
                                  new Dictionary<string, object>
                                      {
                                          {
                                              "url",
                                              urlString
                                          }
                                      }
                    ))
                .ToList();

            if(urls.Count == 0) return UrlStruct.MakeUrlStruct();
            var urlStruct = DbDicToStruct(urls.First());
            // The resource part built by DbDicToStruct so far holds only the resource key read
            // from the row; it is used here to load the full resource, which then replaces it.
            var resource = base.Get(urlStruct.ResourceStruct.LocalUrn, queryExecutor);
            CheckInheritanceConsistency(resource.LocalUrn, urlStruct.LocalUrn);
            urlStruct.ResourceStruct = resource;
            return urlStruct;
        }
        
        /// <summary>
        /// Maps one urls row dictionary to a UrlStruct. A null or empty dictionary gives the
        /// MakeUrlStruct value. Otherwise the url column is turned into a string and the resource
        /// column into a Guid through MakeGuid, with the label "urls:resource". The result has no
        /// title or other resource fields until a caller attaches the full resource.
        /// </summary>
        public static UrlStruct DbDicToStruct(Dictionary<string, object> dic)
        {
            return dic == null || dic.Count == 0
                ? UrlStruct.MakeUrlStruct()
                : new UrlStruct
                      {
                          UrlString = dic["url"].ToString(),
                          ResourceStruct =
                              new ResourceStruct
                                  {
                                      LocalUrn =
                                          MakeGuid(dic["resource"],
                                                    "urls:resource", true)
                                  }
                      };
        }
    }
}

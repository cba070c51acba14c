/*
 * Holds the dependencies shared by controllers: daemon parameters, a persistence backend, a user
 * data persister and a logger. It also provides a generic helper that renames a dictionary key.
 * Derived controllers reach these dependencies through protected fields that the constructor sets
 * once.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;
using System.Net.NetworkInformation;

using DaemonComponents;
using Common.Logger;
using Common.Persistence.Interfaces;

namespace DaemonComponents.Controllers
{
    public class BaseController
    {
        public const char MissingGlobalUrnValueSeparator = ',';
        public const char MissingGlobalUrnSeparator = ';';
        public const string MissingGlobalUrnPathSeparator = ".";

        protected IDaemonParameters DaemonParameters;
        protected readonly IPersistenceBackend PersistenceBackend;
        protected readonly IUserDataPersister UserDataPersister;
        protected ILogger Logger;

        public BaseController(IPersistenceBackend persistenceBackend, IDaemonParameters daemonParameters,
            IUserDataPersister userDataPersister, ILogger logger)
        {
            // Only daemonParameters is checked; the other three dependencies are stored even when
            // null.
            if(daemonParameters == null) throw new ArgumentNullException("daemonParameters");
            UserDataPersister = userDataPersister;
            Logger = logger;
            DaemonParameters = daemonParameters;
            PersistenceBackend = persistenceBackend;
        }
         
        /// <summary>
        /// Moves the value under fromKey to toKey. A missing fromKey throws KeyNotFoundException,
        /// and an existing toKey is overwritten, so {a:1, b:2} with fromKey a and toKey b becomes
        /// {b:1}.
        /// </summary>
        public static void ReplaceKey<TKey, TValue>(IDictionary<TKey, TValue> dic, TKey fromKey, TKey toKey)
        {
            var value = dic[fromKey];
            dic.Remove(fromKey);
            dic[toKey] = value;
        }
         
    }
}

/*
 * Gathers every SQLite persister of the daemon's business data behind one object, and manages the
 * database schema they read and write. The constructor builds each persister once with the shared
 * logger; the glu persister and the URL persister are also handed to the persisters that need
 * them, so those share a single instance. Read-only properties return those same instances for the
 * whole life of the object. CreateDatabase and DeleteData each open a transaction for a given urn
 * through the persistence backend, queue one SQL script and execute it. Failures are logged and
 * not rethrown.
 */
using System;
using Common.Logger;
using Common.Persistence.Interfaces;
using Common.Persistence.Sqlite;
using DaemonComponents.Controllers.Interfaces;
using DaemonComponents.Persistence.Persisters.Interfaces.Business;

namespace DaemonComponents.Persistence.Persisters.Sqlite.Business
{
    /// <summary>
    /// Acts as the single entry point to the business persisters and to whole-database operations.
    /// It holds the persistence backend, which the persisters themselves are not given: they only
    /// queue queries on transactions or query executors that callers obtain from it.
    /// </summary>
    public class UserDataSqlitePersister : BaseSqlitePersister, IUserDataPersister
    {

        /// <summary>
        /// Each field is assigned once in the constructor and never replaced, so every property
        /// below returns the same instance on every call.
        /// </summary>
        private readonly IParticipantsPersister _participantsPersister;
        private readonly IThemesRightsPersister _themesRightsPersister;
        private readonly IIntendantsPersister _intendantsPersister;
        private readonly IThemesPersister _themesPersister;
        private readonly IContainersPersister _containersPersister;
        private readonly IDaemonParameters _daemonParameters;
        private readonly IEntitiesPersister _entitiesPersister;
        private readonly IMePersister _mePersister;
        private readonly IPersistenceBackend _persistenceBackend;
        private readonly ISelbetosPersister _selbetosPersister;
        private readonly IStructurePersister _structurePersister;
        private readonly IUsersPersister _usersPersister;
        private readonly IResourcesPersister _resourcesPersister;
        private readonly IUrlPersister _urlPersister;
        private readonly IFilePersister _filePersister;
        private readonly IAssociationsPersister _associationsPersister;
        private readonly IGluPersister _gluPersister;

        /// <summary>
        /// The backend and daemon parameters are stored as given. Every persister receives the same
        /// logger.
        /// </summary>
        public UserDataSqlitePersister(IPersistenceBackend persistenceBackend, IDaemonParameters daemonParameters, ILogger logger) : base(logger)
        {
            _persistenceBackend = persistenceBackend;
            _daemonParameters = daemonParameters;
            // The glu persister is built first because the themes, containers, selbetos and
            // entities persisters receive this same instance.
            _gluPersister = new GluSqlitePersister(logger);
            _participantsPersister = new ParticipantsSqlitePersister(logger);
            _themesRightsPersister = new ThemesRightsSqlitePersister(logger);
            _intendantsPersister = new IntendantsSqlitePersister(logger);
            _themesPersister = new ThemesSqlitePersister(logger, _gluPersister);
            _mePersister = new MeSqlitePersister(logger);
            _structurePersister = new StructureSqlitePersister(logger);
            _usersPersister = new UsersSqlitePersister(logger);
            _containersPersister = new ContainersSqlitePersister(logger, _gluPersister); 
            _selbetosPersister = new SelbetosSqlitePersister(logger, _gluPersister);
            _entitiesPersister = new EntitiesSqlitePersister(logger, _gluPersister);
            // The plain resources persister and the URL persister are separate instances, although
            // UrlsSqlitePersister extends ResourcesSqlitePersister.
            _resourcesPersister = new ResourcesSqlitePersister(logger);
            _urlPersister = new UrlsSqlitePersister(logger);
            _filePersister = new FilesSqlitePersister(logger);
            // The associations persister is given the URL persister instance created just above,
            // which is why that one must be built first.
            _associationsPersister = new AssociationsSqlitePersister(logger, _urlPersister);
        }

        /// <summary>
        /// Each property returns the instance created in the constructor rather than building a new
        /// persister.
        /// </summary>
        public IParticipantsPersister ParticipantsPersister
        {
            get { return _participantsPersister; }
        }

        public IThemesRightsPersister ThemesRightsPersister
        {
            get { return _themesRightsPersister; }
        }

        public IIntendantsPersister IntendantsPersister
        {
            get { return _intendantsPersister; }
        }

        public IThemesPersister ThemesPersister
        {
            get { return _themesPersister; }
        }

        public IContainersPersister ContainersPersister
        {
            get { return _containersPersister; }
        }


        public IEntitiesPersister EntitiesPersister
        {
            get { return _entitiesPersister; }
        }

        public IMePersister MePersister
        {
            get { return _mePersister; }
        }

        public ISelbetosPersister SelbetosPersister
        {
            get { return _selbetosPersister; }
        }

        public IStructurePersister StructurePersister
        {
            get { return _structurePersister; }
        }

        public IUsersPersister UsersPersister
        {
            get { return _usersPersister; }
        }

        public IResourcesPersister ResourcesPersister
        {
            get { return _resourcesPersister; }
        }

        public IUrlPersister UrlPersister
        {
            get { return _urlPersister; }
        }

        public IFilePersister FilePersister
        {
            get { return _filePersister; }
        }

        public IAssociationsPersister AssociationsPersister
        {
            get { return _associationsPersister; }
        }

        public IGluPersister GluPersister
        {
            get { return _gluPersister; }
        }

        /// <summary>
        /// Callers use this backend to make the transactions that the persisters queue their
        /// statements on.
        /// </summary>
        public IPersistenceBackend PersistenceBackend
        {
            get { return _persistenceBackend; }
        }

        /// <summary>
        /// Creates blank tables to fill with data
        /// </summary>
        public void CreateDatabase(Guid urn)
        {
            // Creates every table the persisters use, inside one transaction opened for the given
            // urn. Because every statement uses IF NOT EXISTS, a second call leaves existing
            // tables and rows as they are. It also does not change the columns of a table that
            // already exists.
            try
            {
                // The transaction is created inside the try, so a failure to open it is also
                // caught and logged below.
                var transaction = _persistenceBackend.MakeTransaction(urn);
                // Some tables declare foreign keys to tables created later in the script, such as
                // themes pointing to containers and associations pointing to resources; SQLite
                // accepts this because foreign keys are resolved when rows are written, not when a
                // table is created. CHAR(36) urn columns hold Guids in the text form written by
                // the persisters' FormatGuid. urls and files use the resource urn as their primary
                // key, so each resource has at most one row in each.
                transaction.Add(@"
            CREATE TABLE IF NOT EXISTS me
            (
                urn CHAR(36) PRIMARY KEY NOT NULL,
                name VARCHAR(255) NOT NULL,                
                email VARCHAR(255) UNIQUE NOT NULL,
                icon CHAR(40),
                colour INTEGER,
                created_at DATETIME,
                updated_at DATETIME,
                FOREIGN KEY (icon) REFERENCES icons(sha1)
            );
            
            CREATE TABLE IF NOT EXISTS users
            (
                urn CHAR(36) PRIMARY KEY NOT NULL,
                name VARCHAR(255) NOT NULL,
                colour INTEGER,
                icon CHAR(40),
                FOREIGN KEY (icon) REFERENCES icons(sha1)
            );
      
            CREATE TABLE IF NOT EXISTS themes
            (
                local_urn CHAR(36) PRIMARY KEY NOT NULL,
                global_urn CHAR(36) UNIQUE,                                
                name VARCHAR(255),
                colour INTEGER,
                icon CHAR(40),
                public_space CHAR(36),
                private_space CHAR(36),
                created_by_user CHAR(36),
                updated_by_user CHAR(36),
                local_created_at DATETIME NOT NULL,
                local_updated_at DATETIME,
                global_created_at DATETIME,
                global_updated_at DATETIME,
                FOREIGN KEY (icon) REFERENCES icons(sha1),
                FOREIGN KEY (created_by_user) REFERENCES users(urn),
                FOREIGN KEY (updated_by_user) REFERENCES users(urn),
                FOREIGN KEY (public_space) REFERENCES containers(local_urn),
                FOREIGN KEY (private_space) REFERENCES containers(local_urn)
            );
            
            CREATE TABLE IF NOT EXISTS intendants
            (
                intendant CHAR(36) NOT NULL,
                theme CHAR(36) NOT NULL,
                created_at DATETIME,
                PRIMARY KEY (intendant, theme),
                FOREIGN KEY (intendant) REFERENCES users(urn),
                FOREIGN KEY (theme) REFERENCES themes(local_urn)
            );

            CREATE TABLE IF NOT EXISTS participants
            (
                theme CHAR(36) NOT NULL, 
                user CHAR(36) NOT NULL,
                created_at DATETIME,
                PRIMARY KEY (theme, user),
                FOREIGN KEY (theme) REFERENCES themes(local_urn),
                FOREIGN KEY (user) REFERENCES users(urn)
            );

            CREATE TABLE IF NOT EXISTS entities
            (
                local_urn CHAR(36) PRIMARY KEY NOT NULL,
                global_urn CHAR(36) UNIQUE,   
                type TINYINT NOT NULL,
                publishing_strategy INT NOT NULL DEFAULT 0,
                publishing_strategy_local_updated_at DATETIME NULL,
                publishing_strategy_global_updated_at DATETIME NULL,
                creator_lang_at_creation VARCHAR(16) NOT NULL,
                first_name_lang CHAR(16) NOT NULL,
                owner CHAR(36) NOT NULL,
                visual_properties TEXT,
                local_created_at DATETIME NOT NULL,
                local_updated_at DATETIME,
                global_created_at DATETIME,
                global_updated_at DATETIME,
                FOREIGN KEY (owner) REFERENCES themes(local_urn)
            );

            CREATE TABLE IF NOT EXISTS themes_rights
            (
                theme CHAR(36) NOT NULL,
                entity CHAR(36) NOT NULL,
                type TINYINT NOT NULL,
                local_created_at DATETIME NULL,
                global_created_at DATETIME,
                PRIMARY KEY(theme, entity),
                FOREIGN KEY (theme) REFERENCES themes(local_urn),
                FOREIGN KEY (entity) REFERENCES entities(local_urn)
            );
            
            CREATE TABLE IF NOT EXISTS entities_names
            (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                lang VARCHAR(16) NOT NULL,
                name VARCHAR(64) NOT NULL,
                entity CHAR(36),
                FOREIGN KEY (entity) REFERENCES entities(local_urn)
            );

            CREATE TABLE IF NOT EXISTS icons
            (
                sha1 CHAR(40) PRIMARY KEY NOT NULL,
                base64 BLOB NOT NULL
            );

            CREATE TABLE IF NOT EXISTS selbetos
            (
                local_urn CHAR(36) PRIMARY KEY NOT NULL,
                global_urn CHAR(36) UNIQUE,
                confidential INTEGER NOT NULL DEFAULT 0,
                icon CHAR(40),
                origin_local_urn CHAR(36),
                origin_global_urn CHAR(36),
                FOREIGN KEY (local_urn) REFERENCES entities(local_urn),
                FOREIGN KEY (icon) REFERENCES icons(sha1)
            );

            CREATE TABLE IF NOT EXISTS containers
            (
                local_urn CHAR(36) PRIMARY KEY NOT NULL,
                global_urn CHAR(36) UNIQUE,
                theme_space_visibility INT NOT NULL, 
                theme_space_layout_type char(16) NOT NULL, 
                FOREIGN KEY (local_urn) REFERENCES entities(local_urn)
            );
            
            CREATE TABLE IF NOT EXISTS structures
            (               
                host_container CHAR(36) NOT NULL,
                hosted_entity CHAR(36) NOT NULL,
                hosted_entity_layout_type char(16), 
                local_created_at DATETIME,
                global_created_at DATETIME,
                created_by_user CHAR(36),
                created_in_theme CHAR(36) DEFAULT NULL,
                gesture CHAR(64) NOT NULL,
                acting_in_the_name_of CHAR(36) DEFAULT NULL,
                PRIMARY KEY (host_container, hosted_entity),
                FOREIGN KEY (created_by_user) REFERENCES users(urn),
                FOREIGN KEY (created_in_theme) REFERENCES themes(local_urn),
                FOREIGN KEY (host_container) REFERENCES containers(local_urn),
                FOREIGN KEY (hosted_entity) REFERENCES entities(local_urn)
            );

            CREATE TABLE IF NOT EXISTS layout_data
            (
                host_container CHAR(36) NOT NULL,
                hosted_entity CHAR(36) NOT NULL,
                property VARCHAR(36) NOT NULL,
                value VARCHAR(36) NOT NULL,
                host_container_layout_type CHAR(16) NOT NULL, 
                local_updated_at DATETIME,
                global_updated_at DATETIME,
                PRIMARY KEY (host_container, hosted_entity,property, host_container_layout_type),
                FOREIGN KEY (host_container) REFERENCES containers(local_urn),
                FOREIGN KEY (hosted_entity) REFERENCES entities(local_urn)
            );
            
            CREATE TABLE IF NOT EXISTS associations
            (
                resource CHAR(36) NOT NULL,
                selbeto CHAR(36) NOT NULL,
                created_by_user CHAR(36) NOT NULL,    
                in_theme CHAR(36) DEFAULT NULL,               
                local_last_created_at DATETIME,
                global_last_created_at DATETIME,
                PRIMARY KEY (resource, selbeto, created_by_user, in_theme),
                FOREIGN KEY (created_by_user) REFERENCES users(urn),
                FOREIGN KEY (in_theme) REFERENCES themes(local_urn),
                FOREIGN KEY (resource) REFERENCES resources(local_urn),
                FOREIGN KEY (selbeto) REFERENCES selbetos(local_urn),
                FOREIGN KEY (created_by_user) REFERENCES users(urn)
            );

            CREATE TABLE IF NOT EXISTS resources
            ( 
                local_urn CHAR(36) PRIMARY KEY NOT NULL,
                global_urn CHAR(36) UNIQUE,
                title VARCHAR(255),
                type TINYINT,
                local_updated_at DATETIME
            );           

            CREATE TABLE IF NOT EXISTS files 
            (
                resource CHAR(36) PRIMARY KEY NOT NULL,
                relative_path VARCHAR(1024),
                storage_unit VARCHAR(64) NOT NULL,
                user CHAR(36) NOT NULL,
                FOREIGN KEY (resource) REFERENCES resources(local_urn)
            );      
            
            CREATE TABLE IF NOT EXISTS urls
            (
                resource CHAR(36) PRIMARY KEY NOT NULL,
                url VARCHAR(1024),
                FOREIGN KEY (resource) REFERENCES resources(local_urn)
            );           

            CREATE TABLE IF NOT EXISTS glu
            (
                local_urn CHAR(36) PRIMARY KEY NOT NULL,
                global_urn CHAR(36) UNIQUE
            );
            ");
                // Nothing is created until this call; if it throws, the error goes to the catch
                // below.
                transaction.Execute();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller gets no sign of failure and
                // cannot tell a partial schema from a complete one.
                Logger.Log(LoggerMessageTypes.Error, "A problem occured when trying to create tables.",null,null,ex);
            }
        }

        /// <summary>
        /// Deletes all tables values
        /// </summary>
        public void DeleteData(Guid urn)
        {
            // Empties every table created by CreateDatabase but keeps the tables themselves, using
            // one transaction opened for the given urn. Errors are logged and not rethrown, as in
            // CreateDatabase.
            try
            {
                var transaction = _persistenceBackend.MakeTransaction(urn);
                transaction.Add(@"
                PRAGMA defer_foreign_keys = ON;
                DELETE FROM me;
                DELETE FROM users;
                DELETE FROM themes;
                DELETE FROM intendants;
                DELETE FROM participants;
                DELETE FROM entities;
                DELETE FROM themes_rights;
                DELETE FROM entities_names;
                DELETE FROM icons;
                DELETE FROM selbetos;
                DELETE FROM containers;
                DELETE FROM structures;
                DELETE FROM layout_data;
                DELETE FROM resources;
                DELETE FROM associations;
                DELETE FROM files;
                DELETE FROM urls;
                DELETE FROM glu;
                ");
                // The deletes are only queued by Add; this call runs them, and an error here
                // reaches the catch below.
                transaction.Execute();
            }
            catch (Exception ex)
            {
                // The failure is logged with the exception attached and not rethrown, so callers
                // cannot tell whether any rows were removed.
                Logger.Log(LoggerMessageTypes.Error, "A problem occured when trying to delete database.", exception: ex);
            }
        }
    }
}

/*
 * Prepares and serves the IVR service's SQLite database through OrmLite. At startup it creates the
 * database folder and tables, inserts default prompt, record-prompt and music rows, and brings the
 * stored schema version up to MigrationDbData.CurrentVersionNumber. Start subscribes to static
 * events of the Dal services before running that sequence, and Stop only removes the
 * subscriptions. Most database methods open their own connection from the one shared factory and
 * close it before returning; failures are logged and rethrown, some wrapped in ArgumentException
 * or HttpError. The private handlers re-raise service events with this Context as sender, and SIP
 * interface changes are rebuilt with their certificates attached.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using ServiceStack.Logging.Support.Logging;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface;
using ServiceStack.Text;
using NLog;
using Ivr.ServiceModel;
using Ivr.ServiceModel.Types;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceInterface;
using Ivr.Common;
using System.IO;
using Ionic.Zip;
using System.Linq;
using System.Net;
using ServiceStack.Common.Web;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using Ivr.Common.Config;
using System.Reflection;

namespace Ivr.DbServices
{
    /// <summary>
    /// One instance holds the connection factory and the event subscriptions. Start must run before
    /// the queries that rely on tables and default rows, and Stop should pair with Start so the
    /// static service events release this instance.
    /// </summary>
    public class Context
    {
        #region Private Fields

        /// <summary>
        /// Shared by all instances; every failure path below writes here before rethrowing.
        /// </summary>
        static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once in the constructor and reused by every database method, which open
        /// short-lived connections from it.
        /// </summary>
        IDbConnectionFactory _connection;

        #endregion

        #region Properties

        /// <summary>
        /// Read once when the type is first used, from the "RConnString" entry. If that entry is
        /// absent, the indexer yields null and reading .ConnectionString fails inside the static
        /// initializer, so the type cannot be used at all. CreateDbDirIfNotExist parses the first
        /// ';' segment of this value as a file path.
        /// </summary>
        public static string _connectionString = ConfigurationManager.ConnectionStrings["RConnString"].ConnectionString;
        /// <summary>
        /// Read from the same entry as the connection string; the constructor does not pass it on
        /// and chooses the SQLite dialect itself.
        /// </summary>
        public static string _providerName = ConfigurationManager.ConnectionStrings["RConnString"].ProviderName;

        public IDbConnectionFactory Connection { get { return _connection; } }

        #endregion

        #region Events
        /// <summary>
        /// Relayed from IvrsService.IvrValidateEvent with the same event args but this Context as
        /// sender.
        /// </summary>
        public event EventHandler<IvrValidateEventArgs> IvrValidateEvent;
        /// <summary>
        /// Relayed from IvrUserEndpointsService; the original EventArgs instance is passed through
        /// unchanged.
        /// </summary>
        public event EventHandler IvrUserEndpointDbStateChanged;
        /// <summary>
        /// Raised for both SIP interface changes and proxy SIP trunk changes, so subscribers must
        /// inspect which collection the args fill.
        /// </summary>
        public event EventHandler<SipTrunkDbChangeEventArgs> SipTrunkDbChanged;
        #endregion

        #region C-tor
        /// <summary>
        /// Builds only the connection factory and does not touch the database; directory, tables
        /// and default rows are created later by Start.
        /// </summary>
        public Context()
        {
            // The dialect is fixed to SQLite regardless of the configured provider name.
            _connection = new OrmLiteConnectionFactory(_connectionString, SqliteDialect.Provider);
        }
        #endregion

        #region Event handlers
        private void IvrUserEndpointsService_IvrUserEndpointDbChanged(object sender, EventArgs e)
        {
            // Copying the delegate to a local means a subscriber leaving between the null check
            // and the call cannot cause a null invocation.
            EventHandler handler = IvrUserEndpointDbStateChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }


        private void IvrsService_IvrChangedEvent(object sender, IvrValidateEventArgs e)
        {
            // Same local-copy pattern as above; the args object is forwarded as is, so subscribers
            // see the service's own validation data.
            EventHandler<IvrValidateEventArgs> handler = IvrValidateEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void SipInterfacesService_SipInterfaceDbChanged(object sender, SipInterfaceDbChangeEventArgs e)
        {
            // The translated args are built only when someone is subscribed, which avoids the
            // certificate lookups otherwise.
            EventHandler<SipTrunkDbChangeEventArgs> handler = SipTrunkDbChanged;
            if (handler != null)
            {
                SipTrunkDbChangeEventArgs sipTrunkDbChangeEventArgs = new SipTrunkDbChangeEventArgs();
                sipTrunkDbChangeEventArgs.SipTrunkChangeType = e.ChangeType;
                // Post and Put carry full SipInterface rows, which are paired with certificates;
                // Delete carries only ids. Any other change type produces args with just the
                // change type set.
                if (e.ChangeType == EChangeType.Post || e.ChangeType == EChangeType.Put)
                {
                    foreach (SipInterface sipInterface in e.SipInterfaces.DataObjects)
                    {
                        SipInterfaceAndCert sipInterfaceAndCert = new SipInterfaceAndCert();
                        // Interfaces without a thumbprint get a SipInterfaceAndCert whose
                        // Certificate stays unset, so subscribers must allow a missing
                        // certificate.
                        if (!string.IsNullOrEmpty(sipInterface.CertThunbPrint))
                        {
                            sipInterfaceAndCert.Certificate = SipTrunkCertificatesService.GetCertByThambprint(sipInterface.CertThunbPrint);
                        }
                        sipInterfaceAndCert.SipInterface = sipInterface;
                        sipTrunkDbChangeEventArgs.SipInterfaces.DataObjects.Add(sipInterfaceAndCert);
                    }
                }
                else if (e.ChangeType == EChangeType.Delete)
                {
                    // The deleted-id collection is shared with the incoming args rather than
                    // copied element by element.
                    sipTrunkDbChangeEventArgs.SipInterfaces.DeletetedIds = e.SipInterfaces.DeletetedIds;
                }
                handler(this, sipTrunkDbChangeEventArgs);
            }
        }

        private void ProxySipTrunksService_ProxySipTrunkDbChanged(object sender, ProxySipTrunkDbChangeEventArgs e)
        {
            // Proxy trunk changes reuse the same event as SIP interfaces; here only ProxySipTrunks
            // and the change type are filled, and no certificate lookup happens.
            EventHandler<SipTrunkDbChangeEventArgs> handler = SipTrunkDbChanged;
            if (handler != null)
            {
                SipTrunkDbChangeEventArgs sipTrunkDbChangeEventArgs = new SipTrunkDbChangeEventArgs();
                sipTrunkDbChangeEventArgs.SipTrunkChangeType = e.ChangeType;
                sipTrunkDbChangeEventArgs.ProxySipTrunks = e.ProxySipTrunks;
                handler(this, sipTrunkDbChangeEventArgs);
            }
        }
        #endregion

        #region DB
        /// <summary>
        /// Order matters. The directory must exist before SQLite can create the file.
        /// CheckIfDbIsOld must run before CreateTablesIfNotExists, which would otherwise create
        /// TableVersionDb and hide an old database. Default rows need the tables. Migration runs
        /// last so a fresh database is stamped with the current version.
        /// </summary>
        private void StartDb()
        {
            CreateDbDirIfNotExist();
            CheckIfDbIsOld();
            CreateTablesIfNotExists();
            AddDefaultMusicToDB();
            AddDefaultPromptsToDB();
            AddRecordPromptToDb();
            PerformDbMigrationIfNeeded();
        }
        #endregion

        #region Hook events
        /// <summary>
        /// The handlers subscribe to static events, so they keep this instance reachable until
        /// UnHookEvents removes them. Calling HookEvents twice would deliver each event twice.
        /// </summary>
        private void HookEvents()
        {
            IvrsService.IvrValidateEvent += IvrsService_IvrChangedEvent;
            IvrUserEndpointsService.IvrUserEndpointDbChanged += IvrUserEndpointsService_IvrUserEndpointDbChanged;
            SipInterfacesService.SipInterfaceDbChanged += SipInterfacesService_SipInterfaceDbChanged;
            ProxySipTrunksService.ProxySipTrunkDbChanged += ProxySipTrunksService_ProxySipTrunkDbChanged;
        }
        /// <summary>
        /// Must remove exactly the handlers added in HookEvents; -= on a handler that was never
        /// added has no effect.
        /// </summary>
        private void UnHookEvents()
        {
            IvrsService.IvrValidateEvent -= IvrsService_IvrChangedEvent;
            IvrUserEndpointsService.IvrUserEndpointDbChanged -= IvrUserEndpointsService_IvrUserEndpointDbChanged;
            SipInterfacesService.SipInterfaceDbChanged -= SipInterfacesService_SipInterfaceDbChanged;
            ProxySipTrunksService.ProxySipTrunkDbChanged -= ProxySipTrunksService_ProxySipTrunkDbChanged;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Seeds the English default text for every prompt that the global config lists as a prompt
        /// setting. Configurable properties are found by reflection, and each one's
        /// ConfigurationPropertyAttribute name is looked up in the metadata table. configAttr is
        /// used without a null check, so each returned property must carry that attribute. Existing
        /// rows, matched case-insensitively, are left untouched, so edited prompt texts survive a
        /// restart.
        /// </summary>
        void AddDefaultPromptsToDB()
        {

            List<PropertyInfo> configurableProperties = AppConfig.Instance.IvrGlobalConfig.GetConfigurableNonPublicPropeties().ToList();
            foreach (PropertyInfo configurableProperty in configurableProperties)
            {
                ConfigurationPropertyAttribute configAttr = Attribute.GetCustomAttribute(configurableProperty, typeof(ConfigurationPropertyAttribute)) as ConfigurationPropertyAttribute;
                Common.IvrConfig.IvrConfigValueMetadata metadata;
                // Properties with no metadata entry, and entries not marked IsPrompt, are skipped
                // silently.
                if (Common.IvrConfig.IvrConfigMetadata.ConfigValueMetadata.TryGetValue(configAttr.Name, out metadata))
                {
                    if (metadata.IsPrompt)
                    {
                        // The `as string` cast skips attributes whose default value is not a
                        // string, including null defaults.
                        string value = configAttr.DefaultValue as string;
                        if (value != null)
                        {
                            // One config value may name several prompts; each name must have
                            // built-in text in DefaultPrompt.DefaultPrompts.
                            List<string> prompts = AppConfig.Instance.IvrGlobalConfig.ConvertPromptStringToList(value);
                            foreach (string prompt in prompts)
                            {
                                string promptValue;
                                if (DefaultPrompt.DefaultPrompts.TryGetValue(prompt, out promptValue))
                                {
                                    string lang = "en-us";

                                    // A connection is opened per prompt name, so the checks and
                                    // inserts are not grouped in one transaction; an earlier
                                    // prompt stays inserted if a later name throws.
                                    using (IDbConnection db = _connection.OpenDbConnection())
                                    {
                                        // The comparison lowercases both language and name, so
                                        // "Welcome" and "welcome" count as the same prompt.
                                        TablePrompt item = db.SelectParam<TablePrompt>(q => q.Language.ToLower() == lang.ToLower() && q.Name.ToLower() == prompt.ToLower()).FirstOrDefault();
                                        if (item == null)
                                        {
                                            TablePrompt tp = new TablePrompt
                                            {
                                                Name = prompt,
                                                Type = PType.Text,
                                                Language = lang,
                                                Description = "default",
                                                Text = promptValue
                                            };
                                            db.Insert(tp);
                                            log.Info(string.Format("Added default prompt name: '{0}', Language: '{1}', Text: '{2}'", prompt, lang, promptValue));
                                        }
                                    }
                                }
                                else
                                {
                                    // A prompt name with no built-in text stops startup: the
                                    // exception propagates out of StartDb and Start.
                                    string msg = string.Format("Default prompt '{0}' not added to dictionary", prompt);
                                    log.Fatal(msg);
                                    throw new Exception(msg);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure a Text prompt named "${RecordFileName}" in "en-us" exists; it is inserted
        /// only when no case-insensitive match is present, and its text is a fixed placeholder
        /// string.
        /// </summary>
        void AddRecordPromptToDb()
        {
            string recordPromptName = "${RecordFileName}";
            string lang = "en-us";
            using (IDbConnection db = _connection.OpenDbConnection())
            {
                TablePrompt item = db.SelectParam<TablePrompt>(q => q.Language.ToLower() == lang.ToLower() && q.Name.ToLower() == recordPromptName.ToLower()).FirstOrDefault();
                if (item == null)
                {
                    TablePrompt tp = new TablePrompt
                    {
                        Name = recordPromptName,
                        Type = PType.Text,
                        Language = lang,
                        Description = "Play recording",
                        Text = "Dummy text. Recording will be played."
                    };
                    db.Insert(tp);
                    log.Info(string.Format("Added record prompt name: '{0}', Language: '{1}'", recordPromptName, lang));
                }
            }
        }

        /// <summary>
        /// Returns -1 for an empty TableVersionDb table, which PerformDbMigrationIfNeeded treats as
        /// a new database. One row gives its CurrentVersionNumber, and more than one row throws.
        /// Every exception is logged as fatal and rethrown.
        /// </summary>
        private int GetCurrentDbVersion()
        {
            try
            {
                List<TableVersionDb> dbVersions;

                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    dbVersions = db.Select<TableVersionDb>();
                    // -1 serves as the empty-table marker, so it must never be used as a stored
                    // version number.
                    if (dbVersions.Count == 0)
                    {
                        return -1;
                    }
                    else if (dbVersions.Count == 1)
                    {
                        return dbVersions[0].CurrentVersionNumber;
                    }
                    else
                    {
                        string msg = string.Format("TableVersion should contain only one row but it has '{0}' rows", dbVersions.Count);
                        log.Error(msg);
                        throw new Exception(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Format("error in GetCurrentDbVersion");
                log.FatalException(logMsg, ex);
                throw;
            }
        }

        /// <summary>
        /// Used only for a database with no version row yet. It re-checks the row count and refuses
        /// both one row and many, keeping the table at a single row.
        /// </summary>
        void InsertCurrentDbVersion(int ver)
        {
            try
            {
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    var dbVersions = db.Select<TableVersionDb>();

                    if (dbVersions.Count > 1)
                    {
                        string msg = string.Format("TableVersion should contain only one row but it has '{0}' rows", dbVersions.Count);
                        log.Error(msg);
                        throw new Exception(msg);
                    }
                    else if (dbVersions.Count == 1)
                    {
                        string msg = "TableVersion contains one row, use Update instead of Insert";
                        log.Error(msg);
                        throw new Exception(msg);
                    }

                    var t = new TableVersionDb { CurrentVersionNumber = ver };

                    // Runs outside any transaction, on its own connection.
                    db.Insert(t);
                    log.Debug("Inserted new db version number '{0}'", ver);
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Format("error in SetCurrentDbVersion");
                log.FatalException(logMsg, ex);
                throw;
            }
        }

        /// <summary>
        /// Takes the caller's connection so the version change runs inside MigrateDb's transaction
        /// and commits or rolls back together with the migration statements.
        /// </summary>
        void UpdateCurrentDbVersion(int ver, IDbConnection db)
        {
            var dbVersions = db.Select<TableVersionDb>();

            if (dbVersions.Count > 1)
            {
                string msg = string.Format("TableVersion should contain only one row but it has '{0}' rows", dbVersions.Count);
                log.Error(msg);
                throw new Exception(msg);
            }

            if (dbVersions.Count == 0)
            {
                string msg = "TableVersion is empty, use Insert instead of Update";
                log.Error(msg);
                throw new Exception(msg);
            }

            // The existing row's Id is reused so Update overwrites that row instead of adding
            // another.
            var t = new TableVersionDb { Id = dbVersions[0].Id, CurrentVersionNumber = ver };


            db.Update(t);

            log.Debug("Db version number updated to '{0}'", ver);
        }

        /// <summary>
        /// Decides among three cases by comparing the stored version with
        /// MigrationDbData.CurrentVersionNumber. For example, with current version 5: stored -1
        /// inserts 5; stored 3 migrates; stored 5 does nothing; stored 7 throws, so startup stops
        /// rather than run against a newer schema.
        /// </summary>
        void PerformDbMigrationIfNeeded()
        {
            int currDbVer = GetCurrentDbVersion();

            if (currDbVer.Equals(-1))
            {
                // A new database already has the current table layout from
                // CreateTablesIfNotExists, so it is only stamped with the version and no migration
                // statements run.
                InsertCurrentDbVersion(MigrationDbData.CurrentVersionNumber);
            }
            else if (currDbVer < MigrationDbData.CurrentVersionNumber)
            {
                MigrateDb(currDbVer);
            }
            else if (currDbVer > MigrationDbData.CurrentVersionNumber)
            {
                string msg = string.Format("db version '{0}' bigger than software version '{1}'", currDbVer, MigrationDbData.CurrentVersionNumber);
                log.Fatal(msg);
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Runs all pending migration steps and the version update in one transaction, so a failure
        /// leaves the old schema and version in place. The inner catch rolls back and rethrows. If
        /// the rollback itself fails, that exception is thrown instead of the original. The outer
        /// catch logs as fatal and rethrows.
        /// </summary>
        void MigrateDb(int currDbVer)
        {
            IDbTransaction dbTrans = null;
            try
            {
                // The transaction is started on a new connection; all statements go through
                // dbTrans.Connection so they share that transaction.
                using (dbTrans = _connection.OpenDbConnection().BeginTransaction())
                {
                    try
                    {
                        if (currDbVer < MigrationDbData.CurrentVersionNumber)
                        {
                            var updatesList = MigrationDbData.UpdatesList;
                            // Entry i of UpdatesList holds the statements that move the schema
                            // from version i on. For stored 2 and current 4, the statements of
                            // entries 2 and 3 run in order, and the version becomes 4. UpdatesList
                            // must therefore have an entry for every index from the stored version
                            // up to current minus one.
                            for (int i = currDbVer; i < MigrationDbData.CurrentVersionNumber; i++)
                            {
                                foreach (string query in updatesList[i])
                                {
                                    dbTrans.Connection.ExecuteSql(query);
                                }
                            }

                            UpdateCurrentDbVersion(MigrationDbData.CurrentVersionNumber, dbTrans.Connection);
                            // Commit comes only after the version row is updated, so schema and
                            // version number cannot diverge.
                            dbTrans.Commit();
                        }
                        else
                        {
                            string msg = string.Format("db version '{0}' bigger than software version '{1}'", currDbVer, MigrationDbData.CurrentVersionNumber);
                            log.Fatal(msg);
                            throw new Exception(msg);
                        }
                    }
                    catch (Exception exInner)
                    {
                        try
                        {
                            dbTrans.Rollback();
                        }
                        catch (Exception ex)
                        {
                            log.FatalException("An exception of type " + ex.GetType() + " was encountered while attempting to roll back the transaction.", ex);
                            throw ex;
                        }
                        log.ErrorException("An exception of type " + exInner.GetType() + " was encountered while MigrateDb was in progress.", exInner);
                        log.Error("Neither record was written to database.");
                        log.FatalException("error in MigrateDb", exInner);
                        throw exInner;
                    }
                }
            }
            catch (Exception ex)
            {
                log.FatalException("error in MigrateDb", ex);
                throw;
            }
        }

        /// <summary>
        /// Inserts one TableMoh row named after the configured music file each time it runs. Any
        /// exception is logged at Debug level and not rethrown, so a failed insert does not stop
        /// startup.
        /// </summary>
        void AddDefaultMusicToDB()
        {
            try
            {
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    var moh = new TableMoh
                    {
                        Name = AppConfig.Instance.IvrGlobalConfig.MusicFileName,
                        Description = "JS Bach, Brandenburg Concerto No. 6 in B flat major, BWV 1051"
                    };
                    db.Insert(moh);
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("error in AddDefaultMusicToDB, more details: '{0}'", ex.Message);
                log.Debug(msg);
            }
        }

        /// <summary>
        /// CreateTableIfNotExists leaves existing tables as they are, so changes to existing
        /// columns must come from MigrateDb rather than from here.
        /// </summary>
        void CreateTablesIfNotExists()
        {
            using (IDbConnection db = _connection.OpenDbConnection())
            {
                db.CreateTableIfNotExists<Agent>();
                db.CreateTableIfNotExists<TableGroup>();
                db.CreateTableIfNotExists<Queue>();
                db.CreateTableIfNotExists<Agent2Group>();
                db.CreateTableIfNotExists<Group2Queue>();
                
                db.CreateTableIfNotExists<BuisnessHour>();
                db.CreateTableIfNotExists<Holiday>();
                db.CreateTableIfNotExists<WorkFlow>();
                db.CreateTableIfNotExists<TableIvr>();
                db.CreateTableIfNotExists<TablePrompt>();
                db.CreateTableIfNotExists<TableMoh>();
                db.CreateTableIfNotExists<TableVersionDb>();
                db.CreateTableIfNotExists<IvrUserEndpoint>();
                db.CreateTableIfNotExists<DnsSrv>();
                db.CreateTableIfNotExists<VirtualLanguage>();

                db.CreateTableIfNotExists<SipInterface>();
                db.CreateTableIfNotExists<ProxySipTrunk>();
                db.CreateTableIfNotExists<InboundSipTrunk2Ivr>();
            }
        }

        /// <summary>
        /// A database that has the Agent table but no TableVersionDb cannot be placed on the
        /// migration scale, so startup stops with an instruction to delete it.
        /// </summary>
        void CheckIfDbIsOld()
        {
            using (IDbConnection db = _connection.OpenDbConnection())
            {
                if (db.TableExists("Agent") && db.TableExists("TableVersionDb") == false)
                {
                    string msg = "Db version is old, delete the db and restart the application.";
                    log.Fatal(msg);
                    throw new Exception(msg);
                }
            }
        }

        /// <summary>
        /// Creates each parent directory named in the data source path, one level at a time;
        /// Directory.CreateDirectory leaves existing ones alone. Any failure is logged and
        /// rethrown, which stops startup.
        /// </summary>
        void CreateDbDirIfNotExist()
        {
            try
            {
                // Takes the first ';' part of the connection string and splits it on '\' or '/'. Example:
                // "Data Source=C:\db\ivr\r.sqlite" gives ["Data Source=C:", "db", "ivr",
                // "r.sqlite"]. The loop skips the first part (key and drive) and the last (file
                // name), so it creates "db" and then "db\ivr", relative to the current directory.
                string[] conStringArr = _connectionString.Split(';');
                string dataSorce = null;
                if (conStringArr.Length > 0)
                {
                    dataSorce = conStringArr[0];
                    if (!string.IsNullOrEmpty(dataSorce))
                    {
                        string[] dataSorceArr = dataSorce.Split('\\', '/');
                        // A data source with no '\' or '/' gives a single element, and that case
                        // throws, which the catch below logs and rethrows.
                        if (dataSorceArr.Length > 1)
                        {
                            string path = "";
                            for (int i = 1; i < dataSorceArr.Length - 1; ++i)
                            {
                                if (string.IsNullOrEmpty(path))
                                {
                                    path = dataSorceArr[i];
                                }
                                else
                                {
                                    path = Path.Combine(path, dataSorceArr[i]);
                                }


                                System.IO.Directory.CreateDirectory(path);
                            }
                        }
                        else
                        {
                            throw new Exception();
                        }
                    }
                }
                else
                {
                    throw new Exception();
                }
            }
            catch (Exception ex)
            {
                log.ErrorException("error in CreateDbDirIfNotExist", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the queue's group list with each group's agents: one query fetches the groups and
        /// priorities for the queue, then one more query per group fetches its agents and
        /// priorities. Output order follows the rows of Queries.GroupsWithPrioritiesOfQueue. A
        /// queue with no groups yields an empty list.
        /// </summary>
        private List<AgentsWithPrioriryOfGroupWIthPriority> GetQueueGrpoupsAndAgents(IDbConnection db, long queueId)
        {
            List<AgentsWithPrioriryOfGroupWIthPriority> queueGroupAndAgents = new List<AgentsWithPrioriryOfGroupWIthPriority>();

            List<GroupAndPriority> groupsByQueueAndPrironity = db.Select<GroupAndPriority>(Queries.GroupsWithPrioritiesOfQueue, queueId);

            foreach (GroupAndPriority groupPriority in groupsByQueueAndPrironity)
            {
                List<AgentPriority> agentPriorities = db.Select<AgentPriority>(Queries.AgentsWithPrioritiesOfGroup, groupPriority.Id);
                AgentsWithPrioriryOfGroupWIthPriority agentsWithPrioriryOfGroup = new AgentsWithPrioriryOfGroupWIthPriority
                {
                    GroupPriority = groupPriority,
                    AgentsAndPriorities = agentPriorities
                };
                queueGroupAndAgents.Add(agentsWithPrioriryOfGroup);
            }
            return queueGroupAndAgents;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Subscriptions come first, then database preparation. If StartDb throws, the handlers
        /// stay subscribed until Stop is called.
        /// </summary>
        public void Start()
        {
            // Subscribe to Dal service events
            HookEvents();

            // Open DB and create tables, dirs etc.
            StartDb();
        }

        /// <summary>
        /// Only detaches events; the connection factory remains usable afterwards.
        /// </summary>
        public void Stop()
        {
            UnHookEvents();
        }

        #region ORMLITE USAGE FROM DB SERVICE
        /// <summary>
        /// Reads every Agent row and discards the result, so the only observable effects are a
        /// database round trip and a logged, rethrown error.
        /// </summary>
        public void GetAgentsTest()
        {
            try
            {
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    var items = db.Select<Agent>();
                }
            }
            catch (Exception ex)
            {
                string msg = "error in GetAgents";
                log.WarnException(msg, ex);
                throw;
            }
        }

        /// <summary>
        /// Resolves a workflow by name, case-insensitively, and loads the holiday, business hours,
        /// queue and queue groups its WorkFlowData refers to, all on one connection. Holiday and
        /// business hours may come back null. The queue must exist, because its Id is read for the
        /// group lookup. An unknown name throws ArgumentException, which the catch logs again and
        /// rethrows.
        /// </summary>
        public WorkflowResponse GetWorkFlow(string workflowName)
        {
            try
            {
                WorkFlow workFlow;
                Holiday holiday;
                BuisnessHour buisnessHour;
                Queue queue;
                List<AgentsWithPrioriryOfGroupWIthPriority> queueGroupAndAgents;
                using (IDbConnection db = _connection.OpenDbConnection())
                {

                    workFlow = db.SelectParam<WorkFlow>(q => q.Name.ToLower() == workflowName.ToLower()).FirstOrDefault();
                    if (workFlow == null)
                    {
                        log.Warn("Workflow '{0}' doesn't exist", workflowName);
                        throw new ArgumentException(string.Format("Workflow '{0}' doesn't exist", workflowName));
                    }
                    holiday = db.GetByIdOrDefault<Holiday>(workFlow.WorkFlowData.HolidayId);
                    buisnessHour = db.GetByIdOrDefault<BuisnessHour>(workFlow.WorkFlowData.BuisnessHourId);
                    queue = db.GetByIdOrDefault<Queue>(workFlow.WorkFlowData.QueueId);

                    // If QueueId points to no row, queue is null here and the dereference throws,
                    // which surfaces through the catch as an error rather than a partial response.
                    queueGroupAndAgents = GetQueueGrpoupsAndAgents(db, queue.Id);
                }

                return new WorkflowResponse
                       {
                           Workflow = workFlow,
                           Holiday = holiday,
                           BuisnessHour = buisnessHour,
                           Queue = queue,
                           AgentsOfGroupsList = queueGroupAndAgents
                       };
            }
            catch (Exception ex)
            {
                string msg = "error in GetWorkFlow";
                log.WarnException(msg, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the queue row and its groups with agents. As in GetWorkFlow, an id with no row
        /// makes queue null, and reading queue.Id throws.
        /// </summary>
        public QueueResponse GetQueue(long Id)
        {
            QueueResponse retVal = new QueueResponse();

            try
            {
                List<AgentsWithPrioriryOfGroupWIthPriority> queueGroupAndAgents;
                Queue queue;
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    queue = db.GetByIdOrDefault<Queue>(Id);
                    queueGroupAndAgents = GetQueueGrpoupsAndAgents(db, queue.Id);
                }
                retVal.Queue = queue;
                retVal.AgentsOfGroupsList = queueGroupAndAgents;
                return retVal;
            }
            catch (Exception ex)
            {
                string msg = "Error in GetQueue";
                log.WarnException(msg, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns null both for a missing IVR and for a disabled one, unlike GetIvr(string), which
        /// throws in those cases. Errors are wrapped in ArgumentException.
        /// </summary>
        public TableIvr GetIvr(long id)
        {
            try
            {
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    TableIvr ivr = db.IdOrDefault<TableIvr>(id);
                    if (ivr == null)
                    {
                        return null;
                    }
                    if (ivr.IsEnabled == false)
                    {
                        return null;
                    }
                    return ivr;
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetIvr(long id)", ex);
                throw new ArgumentException("error in GetIvr(long id)", ex);
            }
        }

        /// <summary>
        /// Maps a SIP URI to its IVR through IvrUserEndpoint, comparing case-insensitively. A null
        /// or empty URI, or one with no endpoint, returns null. An endpoint with no IVR, or with a
        /// disabled IVR, throws KeyNotFoundException, so callers must handle both outcomes.
        /// </summary>
        public TableIvr GetIvr(string sipUri)
        {
            try
            {
                if (!string.IsNullOrEmpty(sipUri))
                {
                    using (IDbConnection db = _connection.OpenDbConnection())
                    {
                        IvrUserEndpoint ivrUserEndpoint = db.SelectParam<IvrUserEndpoint>(q => q.SipUri.ToLower() == sipUri.ToLower()).FirstOrDefault();
                        if (ivrUserEndpoint != null)
                        {
                            TableIvr ivr = db.SelectParam<TableIvr>(q => q.IvrUserEndpointId == ivrUserEndpoint.Id).FirstOrDefault();
                            if (ivr == null)
                            {
                                throw new KeyNotFoundException(string.Format("ivr '{0}' not found", sipUri));
                            }
                            if (ivr.IsEnabled == false)
                            {
                                throw new KeyNotFoundException(string.Format("ivr '{0}' not enabled", sipUri));
                            }

                            return ivr;
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetIvr", ex);
                throw;
            }
        }

        /// <summary>
        /// Finds the IVR bound to an inbound SIP trunk whose Uri appears in uris. All
        /// InboundSipTrunk2Ivr rows are loaded and filtered in memory, so the match uses the
        /// collection's own Contains, which is case-sensitive for ordinary string sequences. The
        /// first matching row wins. A null uris or no match returns null.
        /// </summary>
        public TableIvr GetIvrSipTrunk(IEnumerable<string> uris)
        {
            try
            {
                if (uris != null)
                {
                    using (IDbConnection db = _connection.OpenDbConnection())
                    {
                        InboundSipTrunk2Ivr sipTrunk2Ivr = db.Select<InboundSipTrunk2Ivr>().AsQueryable().Where(q => uris.Contains(q.Uri)).FirstOrDefault();
                        if (sipTrunk2Ivr != null)
                        {
                            // GetIvr(long) opens a second connection while this one is still open
                            // and returns null for a disabled IVR. Its ArgumentException is
                            // wrapped once more by the catch below.
                            return GetIvr(sipTrunk2Ivr.IvrId);
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                string msg = "error in GetIvrSipTrunk";
                log.WarnException(msg, ex);
                throw new ArgumentException(msg, ex);
            }
        }

        /// <summary>
        /// GetByIdOrDefault yields null for an unknown id instead of throwing.
        /// </summary>
        public Holiday GetHoliday(long Id)
        {
                try
                {
                   using (IDbConnection db = _connection.OpenDbConnection())
                    {
                        return db.GetByIdOrDefault<Holiday>(Id);
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Error in GetHoliday";
                    log.WarnException(msg, ex);
                    throw;
                }
        }

        /// <summary>
        /// Like GetHoliday, an unknown id gives null.
        /// </summary>
        public BuisnessHour GetBuisnessHours(long Id)
        {
                try
                {
                    using (IDbConnection db = _connection.OpenDbConnection())
                    {
                        return db.GetByIdOrDefault<BuisnessHour>(Id);
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Error in GetBuisnessHours";
                    log.WarnException(msg, ex);
                    throw;
                }
        }

        /// <summary>
        /// True only when the number of rows found equals the number of ids given. Because GetByIds
        /// returns each matching row once, a list with duplicates such as [4, 4] finds one row
        /// against a count of two and returns false.
        /// </summary>
        public bool IsWorkflowExists(List<long> workflowIds)
        {
            try
            {
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    if (db.GetByIds<WorkFlow>(workflowIds).Count.Equals(workflowIds.Count))
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                string msg = "Error in IsWorkflowExists";
                log.WarnException(msg, ex);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Inside one transaction it deletes every Agent2Group row, then builds 81 pairs: GroupId 1
        /// through 9, each with AgentId 1 through 9. These are passed to UpdateAll before
        /// committing. Any failure rolls back and is rethrown as an HttpError with status
        /// BadRequest.
        /// </summary>
        public void UpdateGroupWithAgents()
        {
            using (IDbConnection db = _connection.OpenDbConnection())
            {
                using (IDbTransaction dbTrans = db.BeginTransaction())
                {
                    try
                    {
                        db.DeleteAll<Agent2Group>();

                        List<Agent2Group> agent2GroupList = new List<Agent2Group>();

                        for (int i = 1; i < 10; ++i)
                        {
                            for (int y = 1; y < 10; ++y)
                            {
                                Agent2Group agent2Group = new Agent2Group
                                {
                                    GroupId = i,
                                    AgentId = y
                                };
                                agent2GroupList.Add(agent2Group);
                            }
                        }
                        db.UpdateAll(agent2GroupList);
                        // Commit is reached only if both the delete and UpdateAll succeed, so a
                        // failure leaves the earlier rows in place.
                        dbTrans.Commit();
                    }
                    catch (Exception exInner)
                    {
                        try
                        {
                            dbTrans.Rollback();
                        }
                        catch (Exception ex)
                        {
                            log.ErrorException("An exception of type " + ex.GetType() + " was encountered while attempting to roll back the transaction.", ex);
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));
                        }

                        log.ErrorException("An exception of type " + exInner.GetType() + " was encountered while deleting the data.", exInner);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", exInner));
                    }
                }
            }
        }

        /// <summary>
        /// True when GetPromptFromConfig returns a non-empty directory name.
        /// </summary>
        public bool IsPromptFromConfig()
        {
            if(string.IsNullOrEmpty(GetPromptFromConfig()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the directory name from the restricted system config; null or empty means none is
        /// configured.
        /// </summary>
        public string GetPromptFromConfig()
        {
            return AppConfig.Instance.SystemRestrictedConfig.PromptsDirName;
        }

        /// <summary>
        /// Returns the counter kept on AppHost; this class only reads it.
        /// </summary>
        public long GetDBChangeCount()
        {
            return AppHost.ChangeDbCount;
        }

        /// <summary>
        /// Looks up a prompt by name and language, case-insensitively. A File prompt returns a path
        /// that PromptHelper builds from the requested name and language, not from the stored ones,
        /// so the path follows the caller's casing. A Text prompt returns its stored text. A
        /// missing prompt or any other type throws ArgumentException.
        /// </summary>
        public PromptResponse GetPrompt(string name, string language)
        {
            try
            {
                PromptResponse retVal = new PromptResponse();
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    TablePrompt item = db.SelectParam<TablePrompt>(q => q.Language.ToLower() == language.ToLower() && q.Name.ToLower() == name.ToLower()).FirstOrDefault();
                    if (item != null)
                    {
                        if (item.Type == PType.File)
                        {
                            PromptHelper promptHelper = new PromptHelper();
                            retVal.PathOrText = promptHelper.CreateFilePath(name, language);
                            retVal.Type = PType.File;
                        }
                        else if (item.Type == PType.Text)
                        {
                            retVal.PathOrText = item.Text;
                            retVal.Type = PType.Text;
                        }
                        else
                        {
                            log.Warn("Prompt type is invalid");
                            throw new ArgumentException("Prompt type is invalid");
                        }
                        return retVal;
                    }
                    else
                    {
                        string msg = string.Format("Can't find prompt in Db, Name:'{0}', Language: '{1}'", name, language);
                        log.Warn(msg);
                        throw new ArgumentException(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = "Error in GetPrompt";
                log.WarnException(msg, ex);
                throw;
            }
        }

        /// <summary>
        /// Only checks that a music row with that name exists, case-insensitively; the returned
        /// path is built by MohHelper from the name as passed in. An unknown name throws
        /// ArgumentException.
        /// </summary>
        public string GetMohPath(string name)
        {
            try
            {
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    TableMoh item = db.SelectParam<TableMoh>(q => q.Name.ToLower() == name.ToLower()).FirstOrDefault();
                    if (item != null)
                    {
                        MohHelper mohHelper = new MohHelper();
                        return mohHelper.CreateMohFilePath(name);
                    }
                    else
                    {
                        log.Warn(string.Format("Cant find moh in Db, Name:'{0}'", name));
                        throw new ArgumentException(string.Format("Cant find moh in Db, Name:'{0}'", name));
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = "Error in GetMohPath";
                log.WarnException(msg, ex);
                throw;
            }
        }

        // Delete all entries with name and add records as new
        public void UpdateAllDnsEntries(string name, IEnumerable<DnsSrvRecord> records)
        {
            // Replaces all DNS SRV rows for a name in one transaction. The delete matches names
            // case-insensitively, while new rows keep the caller's spelling. An empty records
            // sequence just removes the name's rows. records is enumerated twice, for Count and
            // for the loop, so it must yield the same items each time.
            try
            {
                using (IDbTransaction dbTrans = _connection.OpenDbConnection().BeginTransaction())
                {
                    try
                    {
                        // Runs through the transaction's connection so the delete can be rolled
                        // back together with the inserts.
                        dbTrans.Connection.Delete<DnsSrv>(ev => ev.Where(p => p.Name.ToLower() == name.ToLower()));

                        List<DnsSrv> dnsSrvList = new List<DnsSrv>(records.Count<DnsSrvRecord>());

                        foreach (var record in records)
                        {
                            DnsSrv dnsSrv = new DnsSrv
                            {
                                Name = name,
                                Port = record.Port,
                                Priority = record.Priority,
                                Weight = record.Weight,
                                Target = record.Target
                            };
                            dnsSrvList.Add(dnsSrv);
                        }

                        dbTrans.Connection.InsertAll(dnsSrvList);
                        // Committing after InsertAll means readers never see the name with its old
                        // rows gone and its new rows missing, once the change is done.
                        dbTrans.Commit();
                    }
                    catch (Exception exInner)
                    {
                        try
                        {
                            dbTrans.Rollback();
                        }
                        catch (Exception ex)
                        {
                            log.ErrorException("An exception of type " + ex.GetType() + " was encountered while attempting to roll back the transaction.", ex);
                            // A failed rollback is reported instead of the original error, as
                            // HttpError BadRequest; the outer catch then logs it again and
                            // rethrows.
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("UpdateAllDnsEntries failed", ex));
                        }

                        log.ErrorException("An exception of type " + exInner.GetType() + " was encountered while updating the data.", exInner);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("UpdateAllDnsEntries failed", exInner));
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = "Error in UpdateAllDnsEntries";
                log.WarnException(msg, ex);
                throw;
            }
        }

        /// <summary>
        /// COLLATE NOCASE matches names case-insensitively, in line with the delete in
        /// UpdateAllDnsEntries. Only the four record columns are selected and mapped onto
        /// DnsSrvRecord.
        /// </summary>
        public IEnumerable<DnsSrvRecord> GetAllDnsEntries(string name)
        {
            try
            {
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    return db.Select<DnsSrvRecord>("SELECT Priority, Weight, Port, Target FROM DnsSrv WHERE Name = {0} COLLATE NOCASE", name);
                }
            }
            catch (Exception ex)
            {
                string msg = "Error in GetAllDnsEntries";
                log.WarnException(msg, ex);
                throw;
            }
        }

        /// <summary>
        /// db.Select returns a filled list, so the result is complete before the connection is
        /// closed by the using block.
        /// </summary>
        public IEnumerable<IvrUserEndpoint> GetAllIvrUserEndpoints()
        {
            try
            {
                IEnumerable<IvrUserEndpoint> retVal;

                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    retVal = db.Select<IvrUserEndpoint>();
                }

                return retVal;
            }
            catch (Exception ex)
            {
                string msg = "Error in GetAllIvrUserEndpoints";
                log.WarnException(msg, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns every VirtualLanguage row; the list is filled before the connection closes.
        /// </summary>
        public List<VirtualLanguage> GetVirtualLanguages()
        {
            try
            {
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    return db.Select<VirtualLanguage>();
                }
            }
            catch (Exception ex)
            {
                string msg = "Error in UpdateIvrUserEndpoint";
                log.WarnException(msg, ex);
                throw;
            }
        }

        /// <summary>
        /// Requires an existing row's Id greater than zero and updates that row by primary key;
        /// zero or negative ids throw ArgumentException, logged and rethrown.
        /// </summary>
        public void UpdateIvrUserEndpoint(IvrUserEndpoint ivrUserEndpoint)
        {
            using (IDbConnection db = _connection.OpenDbConnection())
            {
                try
                {
                    if (ivrUserEndpoint.Id > 0)
                    {
                        db.Update(ivrUserEndpoint);
                    }
                    else
                    {
                        throw new ArgumentException("Id should be greater than 0");
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Error in UpdateIvrUserEndpoint";
                    log.WarnException(msg, ex);
                    throw;
                }
            }
        }

        #region SIP Trunk
        /// <summary>
        /// Loads all SIP interfaces and proxy trunks and pairs each interface with its certificate.
        /// A thumbprint is looked up only when non-empty, as in the SIP interface change handler,
        /// so consumers get the same shape from both paths. Any error is wrapped in
        /// ArgumentException.
        /// </summary>
        public IvrSipTrunkResponse GetAllIvrSipTrunkTables()
        {
            IvrSipTrunkResponse retVal = new IvrSipTrunkResponse();
            try
            {
                using (IDbConnection db = _connection.OpenDbConnection())
                {
                    List<SipInterface> sipInterfaces = db.Select<SipInterface>();
                    List<ProxySipTrunk> proxySipTrunks = db.Select<ProxySipTrunk>();
                    retVal.ProxySipTrunks = proxySipTrunks;
                    
                    foreach (var sipInterface in sipInterfaces)
                    {
                        SipInterfaceAndCert sipInterfaceAndCert = new SipInterfaceAndCert();
                        if (!string.IsNullOrEmpty(sipInterface.CertThunbPrint))
                        {
                            sipInterfaceAndCert.Certificate = SipTrunkCertificatesService.GetCertByThambprint(sipInterface.CertThunbPrint);
                        }
                        sipInterfaceAndCert.SipInterface = sipInterface;
                        retVal.SipInterfaces.Add(sipInterfaceAndCert);
                    }
                }
                return retVal;
            }
            catch (Exception ex)
            {
                string msg = "error in GetAllIvrSipTrunkTables";
                log.WarnException(msg, ex);
                throw new ArgumentException(msg, ex);
            }
        }

        #region just for test
        /// <summary>
        /// Fills both SIP tables with ten sample rows each, interfaces first and then proxy trunks;
        /// each part uses its own connection, so the first part stays inserted if the second fails.
        /// </summary>
        void AddTestValuesToDb()
        {
            SipInterfaceAddValuesForTest();
            ProxySipTrunkAddValuesForTest();
        }

        void SipInterfaceAddValuesForTest()
        {
            int numOfRecords = 10;

            using (IDbConnection db = _connection.OpenDbConnection())
            {
                try
                {
                    // SipInterface
                    List<SipInterface> sipInterfaces = new List<SipInterface>(numOfRecords);
                    for (int i = 0; i < numOfRecords; ++i)
                    {
                        SipInterface sipInterface = new SipInterface
                        {
                            IsEnabled = true,
                            Name = "testName" + i,
                            MediaEncryption = EMediaEncryption.NotSupported,
                            PrimaryProxyId = i,
                            ListeningPort = 22 + i,
                            ListeningIpAddressA = "10.21.0.22" + i,
                            DisplayName = "test display name" + i
                        };
                        sipInterfaces.Add(sipInterface);
                    }
                    // Inserted without a transaction, so an error part-way through can leave some
                    // rows written.
                    db.InsertAll(sipInterfaces);
                }
                catch (Exception ex)
                {
                    string msg = "Error in SipInterfaceAddValuesForTest";
                    log.WarnException(msg, ex);
                    throw new ArgumentException(msg, ex);
                }
            }
        }

        void ProxySipTrunkAddValuesForTest()
        {
            int numOfRecords = 10;

            using (IDbConnection db = _connection.OpenDbConnection())
            {
                try
                {
                    // ProxySipTrunk
                    List<ProxySipTrunk> proxySipTrunks = new List<ProxySipTrunk>(numOfRecords);
                    for (int i = 0; i < numOfRecords; ++i)
                    {
                        ProxySipTrunk proxySipTrunk = new ProxySipTrunk
                        {
                            DisplayName = "test display name" + i,
                            Name = "test name" + i,
                            ProxyAddress = "10.21.0.22" + i,
                            ProxyPort = i
                        };
                        proxySipTrunks.Add(proxySipTrunk);
                    }
                    // The whole list is passed in one InsertAll call; failures are wrapped in
                    // ArgumentException after logging.
                    db.InsertAll(proxySipTrunks);
                }
                catch (Exception ex)
                {
                    string msg = "Error in ProxySipTrunkAddValuesForTest";
                    log.WarnException(msg, ex);
                    throw new ArgumentException(msg, ex);
                }
            }
        }
        #endregion
        #endregion


        #endregion


    }
}

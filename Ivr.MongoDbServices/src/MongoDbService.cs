using System;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using NLog;
using Ivr.ServiceModel.Types;
using Ivr.Common.Config;

namespace Ivr.MongoDbServices
{
    /// <summary>
    /// Wraps one MongoClient and five typed collections for call, presence and processed statistics
    /// records. Start must finish before any other method is used, since every collection is null
    /// until then.
    /// </summary>
    public class MongoDbService
    {
        /// <summary>
        /// the NLog logger
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Service configuration
        /// </summary>
        private MongoDBConfig _config;

        /// <summary> 
        /// MongoClient object for connection
        /// </summary>
        private MongoClient _mongoClient;

        /// <summary>
        /// Database for collections
        /// </summary>
        private MongoDatabaseBase _db;

        /// <summary>
        /// Collection for CDRs
        /// </summary>
        private IMongoCollection<CallDetailedRecord> _cdrCollection;

        /// <summary>
        /// Collection for agent presence
        /// </summary>
        private IMongoCollection<AgentPresenceRecord> _agentPresenceCollection;

        /// <summary>
        /// Collection for queue calls processed
        /// </summary>
        private IMongoCollection<QueueCallsProcessedRecord> _queueCallsProcessedCollection;

        /// <summary>
        /// Collection for agent calls processed
        /// </summary>
        private IMongoCollection<AgentCallsProcessedRecord> _agentCallsProcessedCollection;

        /// <summary>
        /// Collection for agent presence processed
        /// </summary>
        private IMongoCollection<AgentPresenceProcessedRecord> _agentPresenceProcessedCollection;

        /// <summary>
        /// Contructor 
        /// </summary>
        /// <param name="config">Service configuration</param>
        public MongoDbService(MongoDBConfig config)
        {
            // No connection is made here; Start opens it.
            _config = config;
        }

        /// <summary>
        /// Open connection to data source
        /// </summary>
        public void Start()
        {
            try
            {
                var settings = MongoClientSettings.FromUrl(new MongoUrl(_config.connectionString));
                // The server certificate is checked whenever the connection string turns on TLS.
                settings.VerifySslCertificate = true;

                // Building the client does not contact the server. A wrong host or a failed
                // certificate check shows up on the first database operation, not here.
                _mongoClient = new MongoClient(settings);

                log.Info("MongoDbService connect to {0} successfully", _config.connectionString);
            }
            catch(Exception ex)
            {
                log.FatalException(string.Format("MongoDbService error connect to {0}", _config.connectionString), ex);
                // Each failure in Start is logged and rethrown, leaving the later fields null.
                throw ex;
            }

            try
            {
                // If the returned database does not derive from MongoDatabaseBase, the cast throws
                // into the catch below.
                _db = (MongoDatabaseBase)_mongoClient.GetDatabase(_config.databaseName);

                log.Info("MongoDbService get database {0} successfully", _config.databaseName);
            }
            catch(Exception ex)
            {
                log.FatalException(string.Format("MongoDbService error get database {0}", _config.databaseName), ex);
                throw ex;
            }

            // Set before each GetCollection call so the failure log names the collection that
            // threw.
            string getColectionName = "";

            try
            {
                getColectionName = "cdr";
                _cdrCollection = _db.GetCollection<CallDetailedRecord>("cdr");


                getColectionName = "agent_presence";
                _agentPresenceCollection = _db.GetCollection<AgentPresenceRecord>("agent_presence");

                getColectionName = "queue_calls_processed";
                _queueCallsProcessedCollection = _db.GetCollection<QueueCallsProcessedRecord>("queue_calls_processed");


                getColectionName = "agent_calls_processed";
                _agentCallsProcessedCollection = _db.GetCollection<AgentCallsProcessedRecord>("agent_calls_processed");


                getColectionName = "agent_presence_processed";
                _agentPresenceProcessedCollection = _db.GetCollection<AgentPresenceProcessedRecord>("agent_presence_processed");

            }
            catch (Exception ex)
            {
                log.FatalException(string.Format("MongoDbService error get {0} collection in database {1}", getColectionName, _config.databaseName), ex);
                throw ex;
            }

        }

        /// <summary>
        /// Close connection to data source
        /// </summary>
        public void Stop()
        {
            
        }

        /// <summary>
        /// Add CDR record into data store
        /// </summary>
        /// <param name="cdr">CDR record</param>
        /// <returns></returns>
        public bool AddCdr(CallDetailedRecord cdr)
        {
            // The Add methods never throw. Any failure is logged and reported only as false, so
            // the result must be checked.
            try
            {
                // Commas are removed from the stored queue name, and the caller's object is
                // changed as well. A null QueueName throws here; the error is logged and false is
                // returned without inserting.
                cdr.QueueName = cdr.QueueName.Replace(",", "");
                _cdrCollection.InsertOne(cdr);
            }
            catch (Exception ex)
            {
                log.FatalException(string.Format("MongoDbService error add CDR"), ex);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Add queue call processed record into data store
        /// </summary>
        /// <param name="queueCall">queue call processed record</param>
        /// <returns></returns>
        public bool AddQueueCallProcessed(QueueCallsProcessedRecord queueCall)
        {
            try
            {
                _queueCallsProcessedCollection.InsertOne(queueCall);
            }
            catch (Exception ex)
            {
                log.FatalException(string.Format("MongoDbService error add Queue Call Processed"), ex);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Add agent call record into data store
        /// </summary>
        /// <param name="agentCall">agent call processed record</param>
        /// <returns></returns>
        public bool AddAgentCallsProcessed(AgentCallsProcessedRecord agentCall)
        {
            try
            {
                _agentCallsProcessedCollection.InsertOne(agentCall);
            }
            catch (Exception ex)
            {
                log.FatalException(string.Format("MongoDbService error add agent Call Processed"), ex);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Add agent presence record into data store
        /// </summary>
        /// <param name="agentPresence">agent presence record</param>
        /// <returns></returns>
        public bool AddAgentPresence(AgentPresenceRecord agentPresence)
        {
            try
            {
                _agentPresenceCollection.InsertOne(agentPresence);
            }
            catch (Exception ex)
            {
                log.FatalException(string.Format("MongoDbService error add Agent Presence"), ex);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Add agent presence procssed record into data store
        /// </summary>
        /// <param name="agentPresenceProcessed">agent presence processed record</param>
        /// <returns></returns>
        public bool AddAgentPresenceProcessed(AgentPresenceProcessedRecord agentPresenceProcessed)
        {
            try
            {
                _agentPresenceProcessedCollection.InsertOne(agentPresenceProcessed);
            }
            catch (Exception ex)
            {
                log.FatalException(string.Format("MongoDbService error add Agent Presence Processed"), ex);
                return false;
            }

            return true;
        }


        /// <summary> 
        /// Get ACD reports 
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        public async Task<bool> ProcessAcdReportRange(DateTime startDate, DateTime endDate, Func<object, CallDetailedRecord, bool> processReportFunc, object reportProcessedData)
        {
            // Create a filter to get CDRs in specified datetime range
            var builder = Builders<CallDetailedRecord>.Filter;
            // Both bounds are inclusive. With startDate 00:00:00 and endDate 23:59:59, a record
            // stamped 23:59:59.5 is missed. A record at exactly endDate is included, and it also
            // matches a following range that starts at that instant.
            var filter = builder.Lte("CallStartTime", endDate) & builder.Gte("CallStartTime", startDate);

            // Store the result in a cursor so processing can begin before all records are iterated
            var options = new FindOptions<CallDetailedRecord>()
            {
                BatchSize = _config.fetchBatchSize,
                NoCursorTimeout = false
            };

            // A null callback throws here, outside the try, so the task faults instead of
            // returning false. ToString on a delegate gives its type name, not the method name.
            log.Info("MongoDbService ProcessAcdReportRange get data for {0} starts", processReportFunc.ToString());

            try
            {
                // With NoCursorTimeout false, the server may close the cursor while a slow
                // callback is still working through a batch. The next MoveNextAsync then throws
                // into the catch. Disposing the cursor releases it on the server when the loop
                // stops early.
                using (var cursor = await _cdrCollection.FindAsync(filter, options))
                {
                    int batch = 0;

                    // Each MoveNextAsync brings at most fetchBatchSize documents. With 2,500
                    // matches and a batch size of 1,000, batches #1 to #3 hold 1,000, 1,000 and
                    // 500 documents.
                    while (await cursor.MoveNextAsync())
                    {
                        var docs = cursor.Current;

                        batch++;

                        log.Info("MongoDbService ProcessAcdReportRange start process batch #{0}", batch);

                        foreach (var doc in docs)
                        {
                            // The callback's bool result is ignored, so every matching document is
                            // passed on. If the callback throws, the stream ends in the catch
                            // below. Whatever reportProcessedData collected before that stays in
                            // it.
                            processReportFunc(reportProcessedData, doc);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.FatalException("MongoDbService ProcessAcdReportRange error get data", ex);
                return false;
            }

            log.Info("MongoDbService ProcessAcdReportRange get data for {0} ends", processReportFunc.ToString());

            return true;
        }


        /// <summary>
        /// Streams agent presence records with ChangedStateTime in [startDate, endDate] to the
        /// callback, batch by batch. Returns false when reading or the callback fails.
        /// </summary>
        public async Task<bool> ProcessAgentsPresenceReportRange(DateTime startDate, DateTime endDate, Func<object, AgentPresenceRecord, bool> processReportFunc, object reportProcessedData)
        {
            // Create a filter to get agent presence records in specified datetime range
            var builder = Builders<AgentPresenceRecord>.Filter;
            var filter = builder.Lte("ChangedStateTime", endDate) & builder.Gte("ChangedStateTime", startDate);

            // Store the result in a cursor so processing can begin before all records are iterated
            var options = new FindOptions<AgentPresenceRecord>()
            {
                BatchSize = _config.fetchBatchSize,
                NoCursorTimeout = false
            };

            log.Info("MongoDbService ProcessAgentPresenceReportRange get data for {0} starts", processReportFunc.ToString());

            try
            {
                using (var cursor = await _agentPresenceCollection.FindAsync(filter, options))
                {
                    int batch = 0;

                    while (await cursor.MoveNextAsync())
                    {
                        var docs = cursor.Current;

                        batch++;

                        log.Info("MongoDbService ProcessAcdReportRange start process batch #{0}", batch);

                        foreach (var doc in docs)
                        {
                            processReportFunc(reportProcessedData, doc);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.FatalException("MongoDbService ProcessAgentPresenceReportRange error get data", ex);
                return false;
            }

            log.Info("MongoDbService ProcessAgentPresenceReportRange get data for {0} ends", processReportFunc.ToString());

            return true;
        }


        /// <summary>
        /// Like ProcessAgentsPresenceReportRange, restricted to one agent.
        /// </summary>
        public async Task<bool> ProcessAgentPresenceCdrRange(string agent, DateTime startDate, DateTime endDate, Func<object, AgentPresenceRecord, bool> processReportFunc, object reportProcessedData)
        {
            // Create a filter to get the agent's presence records in specified datetime range
            var builder = Builders<AgentPresenceRecord>.Filter;
            // AgentUri must equal agent exactly, with case-sensitive comparison. A null agent
            // matches records whose AgentUri is null or missing.
            var filter = builder.Lte("ChangedStateTime", endDate) & builder.Gte("ChangedStateTime", startDate) & builder.Eq("AgentUri", agent);

            // Store the result in a cursor so processing can begin before all records are iterated
            var options = new FindOptions<AgentPresenceRecord>()
            {
                BatchSize = _config.fetchBatchSize,
                NoCursorTimeout = false
            };

            log.Info("MongoDbService ProcessAgentPresenceCdrRange get data for {0} starts", processReportFunc.ToString());

            try
            {
                using (var cursor = await _agentPresenceCollection.FindAsync(filter, options))
                {
                    int batch = 0;

                    while (await cursor.MoveNextAsync())
                    {
                        var docs = cursor.Current;

                        batch++;

                        log.Info("MongoDbService ProcessAgentPresenceCdrRange start process batch #{0}", batch);

                        foreach (var doc in docs)
                        {
                            processReportFunc(reportProcessedData, doc);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error here is logged and false is returned, so a caller can tell a stream
                // cut short by a failure from a complete one.
                log.FatalException("MongoDbService ProcessAgentPresenceCdrRange error get data", ex);
                return false;
            }

            log.Info("MongoDbService ProcessAgentPresenceCdrRange get data for {0} ends", processReportFunc.ToString());            

            return true;
        }

        /// <summary>
        /// Streams queue calls processed records with callDate in [startDate, endDate] to the
        /// callback.
        /// </summary>
        public async Task<bool> ProcessQueueCallsProcessedRange(DateTime startDate, DateTime endDate, Func<object, QueueCallsProcessedRecord, bool> processReportFunc, object reportProcessedData)
        {
            // Create a filter to get queue calls processed records in specified datetime range
            var builder = Builders<QueueCallsProcessedRecord>.Filter;
            // Field names are plain strings and must match the stored element names, including
            // case ("callDate" here, "CallStartTime" for CDRs). A name that no longer matches
            // finds nothing and raises no error.
            var filter = builder.Lte("callDate", endDate) & builder.Gte("callDate", startDate);

            // Store the result in a cursor so processing can begin before all records are iterated
            var options = new FindOptions<QueueCallsProcessedRecord>()
            {
                BatchSize = _config.fetchBatchSize,
                NoCursorTimeout = false
            };

            log.Info("MongoDbService ProcessQueueCallsProcessedRange get data for {0} starts", processReportFunc.ToString());

            try
            {
                using (var cursor = await _queueCallsProcessedCollection.FindAsync(filter, options))
                {
                    int batch = 0;

                    while (await cursor.MoveNextAsync())
                    {
                        var docs = cursor.Current;

                        batch++;

                        log.Info("MongoDbService ProcessQueueCallsProcessedRange start process batch #{0}", batch);

                        foreach (var doc in docs)
                        {
                            processReportFunc(reportProcessedData, doc);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in ProcessAgentPresenceCdrRange, an error is logged and the method returns
                // false.
                log.FatalException("MongoDbService ProcessQueueCallsProcessedRange error get data", ex);
                return false;
            }

            log.Info("MongoDbService ProcessQueueCallsProcessedRange get data for {0} ends", processReportFunc.ToString());

            return true;
        }

        /// <summary>
        /// Streams agent calls processed records with agentDate in [startDate, endDate] to the
        /// callback.
        /// </summary>
        public async Task<bool> ProcessAgentsCallsProcessedRange(DateTime startDate, DateTime endDate, Func<object, AgentCallsProcessedRecord, bool> processReportFunc, object reportProcessedData)
        {
            // Create a filter to get agent calls processed records in specified datetime range
            var builder = Builders<AgentCallsProcessedRecord>.Filter;
            var filter = builder.Lte("agentDate", endDate) & builder.Gte("agentDate", startDate);

            // Store the result in a cursor so processing can begin before all records are iterated
            var options = new FindOptions<AgentCallsProcessedRecord>()
            {
                BatchSize = _config.fetchBatchSize,
                NoCursorTimeout = false
            };

            log.Info("MongoDbService ProcessAgentsCallsProcessedRange get data for {0} starts", processReportFunc.ToString());

            try
            {
                using (var cursor = await _agentCallsProcessedCollection.FindAsync(filter, options))
                {
                    int batch = 0;

                    while (await cursor.MoveNextAsync())
                    {
                        var docs = cursor.Current;

                        batch++;

                        log.Info("MongoDbService ProcessAgentsCallsProcessedRange start process batch #{0}", batch);

                        foreach (var doc in docs)
                        {
                            processReportFunc(reportProcessedData, doc);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in ProcessAgentPresenceCdrRange, an error is logged and the method returns
                // false.
                log.FatalException("MongoDbService ProcessAgentsCallsProcessedRange error get data", ex);
                return false;
            }

            log.Info("MongoDbService ProcessAgentsCallsProcessedRange get data for {0} ends", processReportFunc.ToString());

            return true;
        }

        /// <summary>
        /// Streams agent presence processed records with presenceDate in [startDate, endDate] to
        /// the callback.
        /// </summary>
        public async Task<bool> ProcessAgentsPresenceProcessedRange(DateTime startDate, DateTime endDate, Func<object, AgentPresenceProcessedRecord, bool> processReportFunc, object reportProcessedData)
        {
            // Create a filter to get agent presence processed records in specified datetime range
            var builder = Builders<AgentPresenceProcessedRecord>.Filter;
            var filter = builder.Lte("presenceDate", endDate) & builder.Gte("presenceDate", startDate);

            // Store the result in a cursor so processing can begin before all records are iterated
            var options = new FindOptions<AgentPresenceProcessedRecord>()
            {
                BatchSize = _config.fetchBatchSize,
                NoCursorTimeout = false
            };

            log.Info("MongoDbService ProcessAgentsPresenceProcessedRange get data for {0} starts", processReportFunc.ToString());

            try
            {
                using (var cursor = await _agentPresenceProcessedCollection.FindAsync(filter, options))
                {
                    int batch = 0;

                    while (await cursor.MoveNextAsync())
                    {
                        var docs = cursor.Current;

                        batch++;

                        log.Info("MongoDbService ProcessAgentsPresenceProcessedRange start process batch #{0}", batch);

                        foreach (var doc in docs)
                        {
                            processReportFunc(reportProcessedData, doc);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in ProcessAgentPresenceCdrRange, an error is logged and the method returns
                // false.
                log.FatalException("MongoDbService ProcessAgentsPresenceProcessedRange error get data", ex);
                return false;
            }

            log.Info("MongoDbService ProcessAgentsPresenceProcessedRange get data for {0} ends", processReportFunc.ToString());

            return true;
        }


        /// <summary>
        /// Deletes presence records with ChangedStateTime at or before ageoutDate.
        /// </summary>
        public async Task<bool> AgeoutPresenceRecords(DateTime ageoutDate)
        {
            log.Info("MongoDbService AgeoutPresenceRecords start remove data older than {0} starts", ageoutDate.ToString());

            // Lte also removes records stamped exactly at ageoutDate. There is no try/catch, so a
            // failing delete faults the returned task. Zero deletions still return true.
            await _agentPresenceCollection.DeleteManyAsync(Builders<AgentPresenceRecord>.Filter.Lte("ChangedStateTime", ageoutDate));

            log.Info("MongoDbService AgeoutPresenceRecords ended");

            return true;
        }

        /// <summary>
        /// Deletes CDRs with CallStartTime at or before ageoutDate.
        /// </summary>
        public async Task<bool> AgeoutCdrRecords(DateTime ageoutDate)
        {
            log.Info("MongoDbService AgeoutCdrRecords start remove data older than {0} starts", ageoutDate.ToString());

            // Same bounds and error behaviour as AgeoutPresenceRecords. This uses CallStartTime,
            // the field the ACD report filters on, so purged CDRs can no longer appear in any
            // report range.
            await _cdrCollection.DeleteManyAsync(Builders<CallDetailedRecord>.Filter.Lte("CallStartTime", ageoutDate));

            log.Info("MongoDbService AgeoutCdrRecords ended");

            return true;
        }
    }
}

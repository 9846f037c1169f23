/*
 * Two ServiceStack services expose REST handlers over shared persistence: one reads and writes
 * BuisnessHour rows through the OrmLite connection `Db`, the other reads and updates sections of
 * the `AppConfig.Instance` singleton. Each handler maps a request DTO to a database or config call
 * and builds a response DTO. Write paths on `Db` run inside a transaction that is rolled back on
 * any exception. Config setters change the in-memory section and then call `Save()`. Nearly every
 * failure is logged and rethrown as an HttpError with status 400, except the not-found lookups,
 * which return 404.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NLog;
using ServiceStack.ServiceInterface;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;
using Ivr.ServiceModel.Types;
using Ivr.ServiceModel.Operations;
using Ivr.Common.Config;
using Ivr.Common.IvrConfig;


namespace Ivr.ServiceInterface
{
    /// <summary>
    /// CRUD handlers for BuisnessHour rows. Deletion is refused while any WorkFlow still references
    /// the row.
    /// </summary>
    public class BuisnessHoursService : Service
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Picks one of three query modes in a fixed order. A non-empty IdList wins even if Start
        /// and Count are also set. For example, IdList [3,7] returns only those two rows. Paging
        /// applies only when both Start and Count are present. If only one of them is set, every
        /// row is returned.
        /// </summary>
        public GetAllBuisnessHoursResponse Get(GetAllBuisnessHours request)
        {
            var response = new GetAllBuisnessHoursResponse();

            try
            {
                if (request.IdList != null && request.IdList.Count > 0)
                {
                    var data = Db.GetByIds<BuisnessHour>(request.IdList);
                    response.BuisnessHours.AddRange(data);
                }
                else if (request.Start != null && request.Count != null)
                {
                    // Uses the offset-then-count form of LIMIT. Start=20 and Count=10 skips 20
                    // rows and returns the next 10.
                    var data = Db.Select<BuisnessHour>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
                    response.BuisnessHours.AddRange(data);
                }
                else
                {
                    var data = Db.Select<BuisnessHour>();
                    response.BuisnessHours.AddRange(data);
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetAllBuisnessHours", ex);
                // Any failure, including a database error, reaches the client as 400 rather than
                // 500.
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllBuisnessHours", ex));
            }

            return response;
        }

        public GetBuisnessHourResponse Get(GetBuisnessHourById request)
        {
            var response = new GetBuisnessHourResponse();

            try
            {
                // IdOrDefault yields null for an unknown id, and that null is what triggers the
                // 404 below.
                var data = Db.IdOrDefault<BuisnessHour>(request.Id);
                if (data == null)
                {
                    log.Error(string.Format("BuisnessHour doesn't exist"));
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("BuisnessHour does not exist"));
                }
                response.BuisnessHour = data;
            }
            catch (HttpError)
            {
                // Rethrows as-is so the 404 above is not caught by the generic handler and
                // rewrapped as a 400.
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetBuisnessHourById", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetBuisnessHourById", ex));
            }

            return response;
        }

        public GetBuisnessHourResponse Get(GetBuisnessHourByName request)
        {
            var response = new GetBuisnessHourResponse();

            try
            {
                // Only the first row matching the name is returned. If names repeat, which row
                // comes back depends on database order.
                var data = Db.FirstOrDefault<BuisnessHour>(g => g.Name == request.Name);
                if (data == null)
                {
                    log.Error(string.Format("BuisnessHour doesn't exist"));
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("BuisnessHour does not exist"));
                }
                response.BuisnessHour = data;
            }
            catch (HttpError)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetBuisnessHourByName", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetBuisnessHourByName", ex));
            }

            return response;
        }

        /// <summary>
        /// Inserts every item in one transaction and returns their new ids in request order. Either
        /// all rows are written or none are.
        /// </summary>
        public CreateResponse Post(CreateBuisnessHours request)
        {
            CreateResponse response = new CreateResponse();

            // A null BuisnessHours list throws here, before the try block, so it is not converted
            // into the HttpError used below.
            List<long> idList = new List<long>(request.BuisnessHours.Count);

            using (var trans = Db.BeginTransaction())
            {
                try
                {
                    foreach (var item in request.BuisnessHours)
                    {
                        Db.Insert(item);
                        // Read right after each Insert on the same connection, so each id belongs
                        // to the row just written. Moving this call after the loop would return
                        // only the last id.
                        long lastInsertId = Db.GetLastInsertId();
                        idList.Add(lastInsertId);
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // If rollback itself fails, the client gets the rollback exception as the
                    // inner error, and the original insert error is never logged.
                    try
                    { trans.Rollback(); }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType() + " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert BuisnessHour/s failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() + " was encountered while inserting the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert BuisnessHour/s failed", ex));
                }
            
                // Ids are returned only after a successful commit. On any failure the method
                // throws before reaching this line.
                response.IdList = idList;
                return response;
            }
        }

        public void Put(ModifyBuisnessHours request)
        {
            using (var trans = Db.BeginTransaction())
            {
                try
                {
                    // Checks that every submitted id already exists by comparing counts.
                    // Duplicates also fail this check. Two items both with Id 5 fetch one row, so
                    // 1 does not equal 2.
                    var existBuisnessHours = Db.GetByIds<BuisnessHour>(request.BuisnessHours.Select(g=>g.Id));
                    if (existBuisnessHours == null || existBuisnessHours.Count != request.BuisnessHours.Count)
                    {
                        // Caught by the handler below, which rolls back and reports it as a 400.
                        throw new NotSupportedException("PUT only supports modifying existing data. Use POST to insert new data");
                    }

                    // Runs only after the existence check passes, so no new rows are created
                    // through PUT.
                    Db.UpdateAll(request.BuisnessHours);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    { trans.Rollback(); }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType() + " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update BuisnessHour/s failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() + " was encountered while updating the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update BuisnessHour/s failed", ex));
                }
            }
        }

        /// <summary>
        /// The body-based and URL-based delete routes share the same logic in DoDelete.
        /// </summary>
        public void Delete(DeleteBuisnessHoursViaBody request)
        {
            DoDelete(request.IdList);
        }

        public void Delete(DeleteBuisnessHoursViaUrl request)
        {
            DoDelete(request.IdList);
        }

        /// <summary>
        /// Deletes all given ids in one transaction, but only if no WorkFlow references any of
        /// them. A single referenced id blocks the whole batch. A null or empty list is rejected
        /// before any database work.
        /// </summary>
        private void DoDelete(List<long> IdList)
        {
            if (IdList != null && IdList.Count > 0)
            {
                using (var trans = Db.BeginTransaction())
                {
                    try
                    {
                        // Loads every WorkFlow once and scans the list in memory for each id. The
                        // cost grows with the number of workflows times the number of ids.
                        var allWfs = Db.Select<WorkFlow>();

                        foreach (var item in IdList)
                        {
                            bool exist = false;
                            foreach (var wf in allWfs)
                            {
                                // For example, a WorkFlow whose data holds BuisnessHourId 4 and
                                // IdList [2,4]: id 2 passes, id 4 matches, and nothing is deleted.
                                if (wf.WorkFlowData.BuisnessHourId == item)
                                {
                                    exist = true;
                                    break;
                                }
                            }
                            if (exist)
                            {
                                log.Error("Cant delete BuisnessHours cause it used by one or more workflows, delete from workflow first");
                                // This HttpError is raised inside the try, so the catch below also
                                // handles it. That catch rolls back and rethrows a new 400 with
                                // "Transaction failed", carrying this error as the inner
                                // exception.
                                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Cant delete BuisnessHours cause it used by one or more workflows, delete from workflow first"));
                            }
                        }
                        // Reached only after every id passed the reference check.
                        Db.DeleteByIds<BuisnessHour>(IdList);
                        trans.Commit();

                    }
                    catch (Exception ex)
                    {
                        try
                        { trans.Rollback(); }
                        catch (Exception ex2)
                        {
                            log.ErrorException("An exception of type " + ex2.GetType() + " was encountered while attempting to roll back the transaction.", ex2);
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex2));
                        }

                        log.ErrorException("An exception of type " + ex.GetType() + " was encountered while deleting the data.", ex);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));
                    }
                }
            }
            else
            {
                // Reached for a null or empty list. The database is not touched.
                log.Error("Can't delete buisnesshour/s cause no id had passed");
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Can't delete buisnesshour/s cause no id had passed"));
            }
        }
    }

    /// <summary>
    /// Exposes static metadata and the current config sections, and writes single values back to
    /// AppConfig.
    /// </summary>
    public class ConfigsService : Service
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        public GetConfigValuesMetadataResponse Get(GetConfigValuesMetadata request)
        {
            try
            {
                // Returns the static metadata from IvrConfigMetadata. No config instance or
                // database is read.
                return new GetConfigValuesMetadataResponse { ConfigValueMetadata = IvrConfigMetadata.ConfigValueMetadata };
            }
            catch (Exception ex)
            {
                string error = "error in GetConfigValuesMetadata";
                log.WarnException(error, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error, ex));
            }
        }

        public GetActionsMetadataResponse Get(GetActionsMetadata request)
        {
            try
            {
                return new GetActionsMetadataResponse { ActionMetadata = IvrConfigMetadata.ActionMetadata };
            }
            catch (Exception ex)
            {
                string error = "error in GetActionsMetadata";
                log.WarnException(error, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error, ex));
            }
        }

        public GetSessionMetadataResponse Get(GetSessionMetadata request)
        {
            try
            {
                return new GetSessionMetadataResponse { SessionMetadata = SessionMetadata.SessionVariablesMetadata };
            }
            catch (Exception ex)
            {
                string error = "error in GetSessionMetadata";
                log.WarnException(error, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error, ex));
            }
        }

        public GetConfigResponse Get(GetSystemConfig request)
        {
            try
            {
                // Flattens every configurable property of the system section into name, type and
                // value strings using CreateConfigItem.
                return new GetConfigResponse { ConfigItems = GetConfigItems(AppConfig.Instance.SystemConfig) };
            }
            catch (Exception ex)
            {
                string error = "error in GetSystemConfig";
                log.WarnException(error, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error, ex));
            }
        }

        public GetIvrGlobalConfigResponse Get(GetIvrGlobalConfig request)
        {
            try
            {
                // Unlike GetSystemConfig, each value is wrapped in a value object from
                // ConfigValueObjectHelper.Create rather than turned into a string.
                return new GetIvrGlobalConfigResponse { ConfigTriples = GetTriples(AppConfig.Instance.IvrGlobalConfig) };
            }
            catch (Exception ex)
            {
                string error = "error in GetIvrGlobalConfig";
                log.WarnException(error, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error, ex));
            }
        }

        public GetConfigResponse Get(GetBackupDirPathConfigValue request)
        {
            try
            {
                GetConfigResponse reps = new GetConfigResponse();
                // Reads only the backup-location property from the restricted section, which
                // GetSystemConfig does not return.
                ConfigItem item = GetConfigItem(AppConfig.Instance.SystemRestrictedConfig, AppConfig.Instance.SystemRestrictedConfig.BackupLocationPropertyName);
                // Resolves a stored relative path against the process's current directory. For
                // example, "backups" becomes that directory plus "backups". The stored value
                // itself is not changed.
                item.Value = System.IO.Path.GetFullPath(item.Value);
                reps.ConfigItems.Add(item);
                return reps;
            }
            catch (Exception ex)
            {
                string error = "error in GetBackupDirPathConfigValue";
                log.WarnException(error, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error, ex));
            }
        }

        public SetConfigValueResponse Put(SetSystemConfigValue request)
        {
            try
            {
                // Both Name and Value must be non-empty. An empty string Value is rejected along
                // with a null one.
                if (!string.IsNullOrEmpty(request.Name) && !string.IsNullOrEmpty(request.Value))
                {
                    AppConfig _instance = AppConfig.Instance;
                    _instance.SystemConfig.SetSingleSystemConfigData(request.Name, request.Value);
                    // Persists the whole AppConfig after the in-memory change. Until this call,
                    // the new value exists only in memory.
                    _instance.Save();

                    // Only the "backupHours" setting restarts the backup timer. The returned task
                    // is not awaited, so the response is sent before the restart finishes, and its
                    // outcome appears only in the log.
                    if (request.Name == "backupHours" && BackupsService.RestartBackupTimerCallback != null)
                    {
                        BackupsService.RestartBackupTimerCallback.Invoke().ContinueWith(t =>
                            {
                                if (t.Exception != null)
                                {
                                    log.Error("RestartBackupTimerCallback ended with errors");
                                }
                                else
                                {
                                    log.Debug("RestartBackupTimerCallback ended successfully");
                                }
                            });
                    }

                    return new SetConfigValueResponse();
                }
                else
                {
                    log.Warn("request.Name and request.Value can't be null");
                    // The catch below also catches this HttpError and wraps it again. The client
                    // sees "error in SetSystemConfigValue" with this error as the inner exception.
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("request.Name and request.Value can't be null"));
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in SetSystemConfigValue", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in SetSystemConfigValue", ex));
            }

        }

        public SetConfigValueResponse Put(SetBackupLocation request)
        {
            try
            {
                if (!string.IsNullOrEmpty(request.Value))
                {
                    // The directory must already exist. This handler does not create it.
                    if (System.IO.Directory.Exists(request.Value))
                    {
                        // Creates and removes a "temp" subfolder as a write check. If this fails,
                        // the exception goes to the catch below and the config is left unchanged.
                        string tempPath = System.IO.Path.Combine(request.Value, "temp");
                        System.IO.Directory.CreateDirectory(tempPath);
                        System.IO.Directory.Delete(tempPath);

                        AppConfig _instance = AppConfig.Instance;
                        // Stores the value exactly as sent. The path is only made absolute when it
                        // is read back through GetBackupDirPathConfigValue.
                        _instance.SystemRestrictedConfig.SetSingleSystemConfigData(AppConfig.Instance.SystemRestrictedConfig.BackupLocationPropertyName, request.Value);
                        _instance.Save();
                        return new SetConfigValueResponse();
                    }
                    else
                    {
                        // A plain Exception, which the catch below converts into a 400.
                        throw new Exception(string.Format("Directory '{0}' doesn't exist", request.Value));
                    }
                }
                else
                {
                    log.Warn("Value can't be null or empty");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Value can't be null or empty"));
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in SetBackupLocation", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in SetBackupLocation", ex));
            }
        }

        public SetConfigValueResponse Put(SetIvrGlobalConfigValue request)
        {
            try
            {
                // Value is a value object and is only checked for null. Its contents are not
                // validated here.
                if (!string.IsNullOrEmpty(request.Name) && request.Value != null)
                {
                    AppConfig _instance = AppConfig.Instance;
                    // Converted with ConfigValueObjectHelper.GetData before SetValue. GetTriples
                    // builds these objects with ConfigValueObjectHelper.Create.
                    var newValue = ConfigValueObjectHelper.GetData(request.Value);
                    _instance.IvrGlobalConfig.SetValue(request.Name, newValue);
                    _instance.Save();
                    return new SetConfigValueResponse();
                }
                else
                {
                    log.Warn("request.Name and request.Value can't be null");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("request.Name and request.Value can't be null"));
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in SetIvrGlobalConfigValue", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in SetIvrGlobalConfigValue", ex));
            }
        }

        /// <summary>
        /// Builds a ConfigItem for one named property, using the section's reflection lookup for
        /// that name.
        /// </summary>
        private ConfigItem GetConfigItem(CustomConfigurationSection section, string name)
        {
            var prop = section.GetConfigurablePropety(name);
            return CreateConfigItem(section, prop);
        }

        /// <summary>
        /// Builds one ConfigItem per configurable property, in the order GetConfigurablePropeties
        /// returns them.
        /// </summary>
        private List<ConfigItem> GetConfigItems(CustomConfigurationSection section)
        {
            List<ConfigItem> items = new List<ConfigItem>();

            foreach (var prop in section.GetConfigurablePropeties())
            {
                ConfigItem item = CreateConfigItem(section, prop);
                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Reads the property's current value through reflection and describes its type as text. An
        /// enum whose names are A and B gives "Enum:A|B". Other types give the short type name,
        /// such as "Int32". A null property value throws at GetType, and the callers turn that into
        /// a 400.
        /// </summary>
        private ConfigItem CreateConfigItem(CustomConfigurationSection section, System.Reflection.PropertyInfo property)
        {
            ConfigItem item = new ConfigItem();

            var value = property.GetValue(section, null);

            item.Name = property.Name;
            if (value.GetType().IsEnum)
            {
                item.Type = "Enum:" + string.Join("|", Enum.GetNames(value.GetType()));
            }
            else
            {
                item.Type = value.GetType().Name;
            }
            // For an enum value, ToString gives the member name, which matches one of the names
            // listed in Type.
            item.Value = value.ToString();
            return item;
        }

        /// <summary>
        /// Same walk over properties as GetConfigItems, but each value is kept as a
        /// ConfigValueObjectHelper object instead of a string.
        /// </summary>
        private List<ConfigTriple> GetTriples(CustomConfigurationSection section)
        {
            List<ConfigTriple> items = new List<ConfigTriple>();

            foreach (var prop in section.GetConfigurablePropeties())
            {
                var _valueObject = ConfigValueObjectHelper.Create(prop.GetValue(section, null));
  
                var triple = new ConfigTriple { Name = prop.Name, Value = _valueObject};

                items.Add(triple);
            }
            return items;
        }
    }
}

/*
 * Exposes proxy SIP trunk records over ServiceStack: reads, creates, updates and deletes go
 * through the OrmLite connection `Db`. Reads copy each row into a `ProxySipTrunkLimited` so only
 * the listed fields reach the caller. Each write runs in one transaction. Inputs are checked with
 * the `Microsoft.Rtc.Signaling` parser and connection types. After a commit, the static
 * `ProxySipTrunkDbChanged` event reports the change. Database and validation failures are logged
 * and rethrown as `HttpError` with status 400, or 404 for single-record reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Ivr.Common;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Signaling;
using NLog;
using ServiceStack.Common.Extensions;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;
using ServiceStack.OrmLite;


namespace Ivr.ServiceInterface
{
    public class ProxySipTrunksService : ServiceStack.ServiceInterface.Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so one subscriber list is shared by every service instance. It is raised only
        /// after a successful commit, so handlers never see rolled-back data. A handler that throws
        /// is logged and does not change the HTTP result.
        /// </summary>
        public static event EventHandler<ProxySipTrunkDbChangeEventArgs> ProxySipTrunkDbChanged;

        /// <summary>
        /// Chooses rows in one of three ways: by the explicit id list, by one page, or all rows.
        /// Each row is then projected into the limited type.
        /// </summary>
        public GetAllProxySipTrunksResponse Get(GetAllProxySipTrunks request)
        {
            var response = new GetAllProxySipTrunksResponse();

            try
            {
                List<ProxySipTrunk> proxySipTrunks = null;
                // A non-empty `IdList` takes precedence; `Start` and `Count` are ignored whenever
                // ids are given.
                if (request.IdList != null && request.IdList.Count > 0)
                {
                    proxySipTrunks = Db.GetByIds<ProxySipTrunk>(request.IdList);
                }
                else
                {
                    // Paging needs both values; if only one is set, every row is returned. The
                    // fragment is appended as raw SQL meaning offset then row count, so `Start` =
                    // 20 and `Count` = 10 yields the 21st to 30th rows.
                    if (request.Start.HasValue && request.Count.HasValue)
                        proxySipTrunks = Db.Select<ProxySipTrunk>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
                    else
                        proxySipTrunks = Db.Select<ProxySipTrunk>();
                }

                if (proxySipTrunks != null)
                {
                    foreach (var trunk in proxySipTrunks)
                    {
                        // Only these six fields are copied; any other column of `ProxySipTrunk`
                        // stays server-side.
                        var proxySipTrunk = new ProxySipTrunkLimited
                        {
                            Id = trunk.Id,
                            Name = trunk.Name,
                            DisplayName = trunk.DisplayName,
                            ProxyAddress = trunk.ProxyAddress,
                            ProxyPort = trunk.ProxyPort,
                            CheckUri = trunk.CheckUri
                        };
                        response.ProxySipTrunks.Add(proxySipTrunk);
                    }
                }

            }
            catch (Exception e)
            {
                log.WarnException("error in GetAllProxySipTrunks", e);
                // Any failure, database errors included, reaches the client as 400 with the
                // original exception as the inner cause.
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllProxySipTrunks", e));
            }

            return response;
        }

        /// <summary>
        /// The not-found `HttpError` thrown inside the try is caught by the catch below and
        /// rewrapped. So a missing id and any other failure both surface as 404 with the generic
        /// message.
        /// </summary>
        public GetProxySipTrunkResponse Get(GetProxySipTrunkById request)
        {
            var response = new GetProxySipTrunkResponse();
            ProxySipTrunkLimited proxySipTrunk;
            try
            {
                var trunk = Db.IdOrDefault<ProxySipTrunk>(request.Id);
                if (trunk == null)
                {
                    log.Error(string.Format("ProxySipTrunk doesn't exist"));
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("ProxySipTrunk does not exist"));
                }
                proxySipTrunk = new ProxySipTrunkLimited
                {
                    Id = trunk.Id,
                    Name = trunk.Name,
                    DisplayName = trunk.DisplayName,
                    ProxyAddress = trunk.ProxyAddress,
                    ProxyPort = trunk.ProxyPort,
                    CheckUri = trunk.CheckUri
                };
            }
            catch (Exception e)
            {
                log.Error(string.Format("error in GetProxySipTrunkById"));
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetProxySipTrunkById", e));
            }
            // `proxySipTrunk` is definitely assigned here because every catch path throws.
            response.ProxySipTrunk = proxySipTrunk;
            return response;
        }

        public GetProxySipTrunkResponse Get(GetProxySipTrunkByName request)
        {
            var response = new GetProxySipTrunkResponse();
            ProxySipTrunkLimited proxySipTrunk;
            try
            {
                // Both sides are lowered, so the match ignores case: "Trunk1" finds a row named
                // "trunk1". A null `request.Name` throws, and the catch turns that into 404.
                var trunk = Db.FirstOrDefault<ProxySipTrunk>(p => p.Name.ToLower() == request.Name.ToLower());
                if (trunk == null)
                {
                    log.Error(string.Format("ProxySipTrunk doesn't exist"));
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("ProxySipTrunk does not exist"));
                }
                proxySipTrunk = new ProxySipTrunkLimited
                {
                    Id = trunk.Id,
                    Name = trunk.Name,
                    DisplayName = trunk.DisplayName,
                    ProxyAddress = trunk.ProxyAddress,
                    ProxyPort = trunk.ProxyPort,
                    CheckUri = trunk.CheckUri
                };
            }
            catch (Exception e)
            {
                log.Error(string.Format("error in GetProxySipTrunkBySipUri"));
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetProxySipTrunkBySipUri", e));
            }
            response.ProxySipTrunk = proxySipTrunk;
            return response;
        }

        /// <summary>
        /// Validates the whole batch before any insert. It then inserts in request order, rereads
        /// each row by name for the event payload, and commits. It returns the new ids in the same
        /// order as the request.
        /// </summary>
        public CreateResponse Post(CreateProxySipTrunks request)
        {
            var response = new CreateResponse();
            // If `request.ProxySipTrunks` is null, the exception is thrown here, before the try,
            // so it is not converted into `HttpError`.
            var proxySipTrunkIdList = new List<long>(request.ProxySipTrunks.Count);
            using (var trans = Db.BeginTransaction())
            {
                try
                {
                    //valid inputs
                    ValidateCollection(request.ProxySipTrunks);
                    //data valid - now start save it to db
                    foreach (var proxySipTrunk in request.ProxySipTrunks)
                    {
                        trans.Connection.Insert(proxySipTrunk);
                        // Read on the same transactional connection right after the insert, so it
                        // is the id of the row just written.
                        var id = trans.Connection.GetLastInsertId();
                        proxySipTrunkIdList.Add(id);
                    }

                    var proxySipTrunks = new List<ProxySipTrunk>();
                    foreach (var item in request.ProxySipTrunks)
                    {
                        // The reread matches names ignoring case and takes the first match. If
                        // several rows share a name, the event may carry an older row instead of
                        // the new one.
                        var proxySipTrunk = trans.Connection.SelectParam<ProxySipTrunk>(q => q.Name.ToLower() == item.Name.ToLower()).FirstOrDefault();
                        proxySipTrunks.Add(proxySipTrunk);
                    }

                    trans.Commit(); //commit here to make sure the data save to db before raise event
                    try
                    {
                        // The delegate is copied to a local so that a handler unsubscribing
                        // between the null check and the call cannot leave a null invocation.
                        var eve = ProxySipTrunkDbChanged;
                        if (eve != null)
                        {
                            var args = new ProxySipTrunkDbChangeEventArgs
                            {
                                ChangeType = EChangeType.Post,
                                ProxySipTrunks = { DataObjects = proxySipTrunks }
                            };
                            eve(this, args);
                        }
                    }
                    catch (Exception e)
                    {
                        // Only logged: the data is already committed, so the ids are still
                        // returned.
                        log.ErrorException("error in raising ProxySipTrunkDbChanged event", e);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception ex1)
                    {

                        log.ErrorException(
                            "An exception of type " + ex1.GetType() +
                            " was encountered while attempting to roll back the transaction.", ex1);
                        // When the rollback itself fails, this exception replaces the original
                        // one, and the original `e` is not logged on this path.
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert ProxySipTrunk/s failed", ex1));
                    }

                    log.ErrorException(
                        "An exception of type " + e.GetType() +
                        " was encountered while inserting the data.", e);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert ProxySipTrunk/s failed", e));
                }

                response.IdList = proxySipTrunkIdList;
                return response;
            }
        }

        /// <summary>
        /// Only existing rows may be changed. Existence is checked by comparing how many rows the
        /// given ids fetch with how many trunks were sent.
        /// </summary>
        public void Put(ModifyProxySipTrunks request)
        {
            using (var trans = Db.BeginTransaction())
            {
                try
                {
                    ValidateCollection(request.ProxySipTrunks);
                    var ids = from a in request.ProxySipTrunks select a.Id;
                    var dbList = trans.Connection.GetByIds<ProxySipTrunk>(ids);
                    // Duplicate ids also fail this check. For example, sending ids [5, 5] fetches
                    // one row, 1 ≠ 2, so the whole update is rejected with 400 before anything is
                    // written.
                    if (dbList.Count != request.ProxySipTrunks.Count)
                    {
                        throw new NotSupportedException(@"PUT only supports modifying existing data. Use POST to insert new data");
                    }

                    //data valid - now start save it to db
                    trans.Connection.UpdateAll<ProxySipTrunk>(request.ProxySipTrunks);

                    trans.Commit(); //commit here to make sure the data save to db before raise event
                    try
                    {
                        var eve = ProxySipTrunkDbChanged;
                        if (eve != null)
                        {
                            // Unlike POST, the event carries the request objects as sent, not rows
                            // reread from the database.
                            var args = new ProxySipTrunkDbChangeEventArgs()
                            {
                                ChangeType = EChangeType.Put,
                                ProxySipTrunks = { DataObjects = request.ProxySipTrunks }
                            };
                            eve(this, args);
                        }
                    }
                    catch (Exception e)
                    {
                        log.ErrorException("error in raising ProxySipTrunkDbChanged event", e);
                    }
                    // Returns here on success, so the catch below runs only for validation,
                    // lookup, update or commit failures.
                    return;
                }
                catch (Exception e)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception ex1)
                    {

                        log.ErrorException(
                            "An exception of type " + ex1.GetType() +
                            " was encountered while attempting to roll back the transaction.", ex1);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update ProxySipTrunk/s failed", ex1));
                    }

                    log.ErrorException(
                        "An exception of type " + e.GetType() +
                        " was encountered while updating the data.", e);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update ProxySipTrunk/s failed", e));
                }
            }
        }

        /// <summary>
        /// Both delete routes differ only in where the id list comes from; the behaviour is shared
        /// in `DoDelete`.
        /// </summary>
        public void Delete(DeleteProxySipTrunksViaUrl request)
        {
            DoDelete(request.IdList);
        }

        public void Delete(DeleteProxySipTrunksViaBody request)
        {
            DoDelete(request.IdList);
        }

        // ------------------------------------------------------------------
        // private functions - starting from here,
        // ------------------------------------------------------------------


        private void DoDelete(List<long> IdList)
        {
            // Deletes all ids in one transaction. It refuses any trunk still referenced by a
            // `SipInterface` as primary or backup proxy. One refused id rolls back the deletions
            // already done for earlier ids in the list.
            if (IdList != null && IdList.Count > 0)
            {
                using (var trans = Db.BeginTransaction())
                {
                    try
                    {
                        foreach (var proxySipTrunkId in IdList)
                        {
                            // Checked per id before its delete, so the error message names the
                            // first id in list order that is still in use.
                            var instance = trans.Connection.SelectParam<SipInterface>(q => q.PrimaryProxyId == proxySipTrunkId).FirstOrDefault();
                            if (instance != null)
                            {
                                throw new Exception(string.Format("Cannot delete proxySipTrunk with id '{0}' because it used in table SipInterface", proxySipTrunkId));
                            }
                            instance = trans.Connection.SelectParam<SipInterface>(q => q.BackupProxyId == proxySipTrunkId).FirstOrDefault();
                            if (instance != null)
                            {
                                throw new Exception(string.Format("Cannot delete proxySipTrunk with id '{0}' because it used in table SipInterface", proxySipTrunkId));
                            }
                            trans.Connection.DeleteById<ProxySipTrunk>(proxySipTrunkId);
                        }
                        trans.Commit(); //commit here to make sure the data save to db before raise event
                        try
                        {
                            var eve = ProxySipTrunkDbChanged;
                            if (eve != null)
                            {
                                var args = new ProxySipTrunkDbChangeEventArgs
                                {
                                    ChangeType = EChangeType.Delete,
                                    ProxySipTrunks = { DeletetedIds = IdList }
                                };
                                eve(this, args);
                            }
                        }
                        catch (Exception e)
                        {
                            log.ErrorException("error in raising ProxySipTrunkDbChanged event", e);
                        }
                        // This return is the only way out on success; without it, control would
                        // fall through to the "no id" error below.
                        return;
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception rbEx)
                        {
                            log.ErrorException(
                                "An exception of type " + rbEx.GetType() +
                                " was encountered while attempting to roll back the transaction.", rbEx);
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", rbEx));
                        }

                        log.ErrorException(
                            "An exception of type " + e.GetType() +
                            " was encountered while deleting the data.", e);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", e));
                    }
                }
            }
            // Reached only when `IdList` is null or empty.
            log.Error("Can't delete ProxySipTrunk/s cause no id had passed");
            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Can't delete ProxySipTrunk/s cause no id had passed"));
        }

        /// <summary>
        /// Stops at the first invalid trunk. The `NotSupportedException` is caught by the calling
        /// POST or PUT handler, which rolls back and returns 400.
        /// </summary>
        private void ValidateCollection(List<ProxySipTrunk> proxySipTrunks)
        {
            foreach (var proxySipTrunk in proxySipTrunks)
            {
                if (!ValidateUri(proxySipTrunk.CheckUri))
                {
                    throw new NotSupportedException("CheckUri is not valid");
                }
                if (!ValidateHost(proxySipTrunk.ProxyAddress, proxySipTrunk.ProxyPort))
                {
                    throw new NotSupportedException("Invalid Address or port");
                }
            }
        }

        /// <summary>
        /// Validity here means only that a `ConnectionContext` can be constructed from the address
        /// and port. The instance is discarded, and any exception from the constructor counts as
        /// invalid and is logged.
        /// </summary>
        private bool ValidateHost(string address, int port)
        {
            try
            {
                new ConnectionContext(address, port);
                return true;
            }
            catch (Exception e)
            {
                log.ErrorException("error in ValidateHost", e);
                return false;
            }
        }

        /// <summary>
        /// An empty or null URI is accepted, so `CheckUri` is optional. A value that fails to
        /// parse, or parses as a phone URI, is rejected. Any other parsed SIP URI passes.
        /// </summary>
        private bool ValidateUri(string uri)
        {
            if (!String.IsNullOrEmpty(uri))
            {
                try
                {
                    var sipUriParser = new SipUriParser(uri);
                    return !sipUriParser.IsPhoneUri();
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
    }
}

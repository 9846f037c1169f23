/*
 * Serves REST reads, inserts, updates and deletes of IvrUserEndpoint rows through the request's Db
 * connection, and turns every failure into an HttpError with a BadRequest or NotFound status. Each
 * write method handles all of its rows in one transaction, so a batch is stored or rolled back as
 * a whole. The static IvrUserEndpointDbChanged event is raised only after that commit succeeds.
 * Single-row reads use hand-written SQL that matches SipUri case-insensitively, which pairs with
 * Put refusing any SipUri change other than letter case. Deletes first clear the IvrUserEndpointId
 * of every TableIvr row pointing at an endpoint, so no such link outlives the endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ServiceStack.ServiceInterface;

using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;

using ServiceStack.Common.Web;

using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using NLog;
using System.Data;

namespace Ivr.ServiceInterface
{
    public class IvrUserEndpointsService : Service
    {

        /// <summary>
        /// Occurs, when data base content is changed in region of this class.
        /// </summary>
        public static event EventHandler IvrUserEndpointDbChanged;

        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>Reads IvrUserEndpoints according to given IDs.</summary>
        /// <param name="request">The id of the IvrUserEndpoint to be retrived.</param>
        /// <returns>Requested IvrUserEndpoint or all available if no IDs were given</returns>
        public GetAllIvrUserEndpointsResponse Get(GetAllIvrUserEndpoints request)
        {
            // The branches are tried in order: a non-empty IdList wins over Start/Count, and Start
            // or Count given alone falls through to returning every row.
            GetAllIvrUserEndpointsResponse result = new GetAllIvrUserEndpointsResponse();
            try
            {
                // Get IvrUserEndpoints, based on filter method
                if (request.IdList != null && request.IdList.Count > 0)
                {
                    // Get from SQL via Id
                    List<IvrUserEndpoint> ivrUserEndpoints = Db.GetByIds<IvrUserEndpoint>(request.IdList);
                    // Ids with no stored row are simply absent from the result, so the response
                    // can hold fewer rows than IdList has entries.
                    result.IvrUserEndpoints.AddRange(ivrUserEndpoints);
                }
                else if (request.Start.HasValue && request.Count.HasValue)
                {
                    // Get from SQL via Limit
                    List<IvrUserEndpoint> ivrUserEndpoints = Db.Select<IvrUserEndpoint>(
                        "LIMIT {0},{1}", new object[] { request.Start.Value, request.Count.Value });
                    // The fragment uses the LIMIT offset,count form: Start=20 and Count=10 skip
                    // the first 20 rows and return at most the next 10; no ORDER BY is given, so
                    // which rows form a page follows the database's own row order.
                    result.IvrUserEndpoints.AddRange(ivrUserEndpoints);
                }
                else // b) No filters
                {
                    // Get from SQL via Select
                    List<IvrUserEndpoint> ivrUserEndpoints = Db.Select<IvrUserEndpoint>();
                    result.IvrUserEndpoints.AddRange(ivrUserEndpoints);
                }
            }
            catch (Exception ex)
            {
                // Any database error reaches the client as 400 BadRequest, with the original
                // exception kept as the inner exception of an ArgumentException.
                log.WarnException("error in GetAllIvrUserEndpoints", ex);
                throw new HttpError(
                    HttpStatusCode.BadRequest,
                    new ArgumentException(
                        "error in GetAllIvrUserEndpoints", ex));
            }
            return result;
        }

        /// <summary>Reads IvrUserEndpoint according to given ID.</summary>
        /// <param name="request">The id of the IvrUserEndpoint to be retrived.</param>
        /// <returns>Requested IvrUserEndpoint</returns>
        public GetIvrUserEndpointResponse Get(GetIvrUserEndpointById request)
        {
            // The lookup and the not-found check share one try block, so the HttpError thrown for
            // a missing row is itself caught below and rewrapped; the caller gets 404 NotFound
            // either way, but with the message "error in GetIvrUserEndpointById".
            GetIvrUserEndpointResponse result = new GetIvrUserEndpointResponse();
            try
            {
                // Get from SQL
                IvrUserEndpoint ivrUserEndpoint = Db.Select<IvrUserEndpoint>(
                    "SELECT Id, SipUri, TelUri, DisplayName, LongSpare1, LongSpare2, StringSpare1, StringSpare2, StringSpare3, IvrUserEndpointData FROM IvrUserEndpoint WHERE Id={0}", new object[] { request.Id }).FirstOrDefault();
                // Check, if method has result
                if (ivrUserEndpoint == null)
                {
                    log.Error(string.Format("IvrUserEndpoint doesn't exist"));
                    throw new HttpError(
                        HttpStatusCode.NotFound,
                        new ArgumentException("IvrUserEndpoint does not exist"));
                }
                result.IvrUserEndpoint = ivrUserEndpoint;
                return result;
            }
            catch (Exception ex)
            {
                // Every failure here, a database error included, is reported as 404 NotFound
                // rather than BadRequest, and the exception itself is not handed to the logger.
                log.Error(string.Format("error in GetIvrUserEndpointById")); 
                throw new HttpError(
                    HttpStatusCode.NotFound,
                    new ArgumentException(
                        "error in GetIvrUserEndpointById", ex));
            }
        }

        /// <summary>Reads IvrUserEndpoint according to given SipUri.</summary>
        /// <param name="request">The SipUri of the IvrUserEndpoint to be retrived.</param>
        /// <returns>Requested IvrUserEndpoint</returns>
        public GetIvrUserEndpointResponse Get(GetIvrUserEndpointBySipUri request)
        {
            // Same flow as the Id lookup; COLLATE NOCASE makes the SipUri comparison ignore letter
            // case, so a SipUri differing from the stored one only in case still finds the row,
            // and FirstOrDefault keeps just the first row if several match.
            GetIvrUserEndpointResponse result = new GetIvrUserEndpointResponse();
            try
            {
                // Get from SQL
                IvrUserEndpoint ivrUserEndpoint = Db.Select<IvrUserEndpoint>(
                    "SELECT Id, SipUri, TelUri, DisplayName, LongSpare1, LongSpare2, StringSpare1, StringSpare2, StringSpare3, IvrUserEndpointData FROM IvrUserEndpoint WHERE SipUri={0} COLLATE NOCASE", new object[] { request.SipUri }).FirstOrDefault();
                // Check, if method has result
                if (ivrUserEndpoint == null)
                {
                    log.Error(string.Format("IvrUserEndpoint doesn't exist"));
                    throw new HttpError(
                        HttpStatusCode.NotFound,
                        new ArgumentException("IvrUserEndpoint does not exist"));
                }
                result.IvrUserEndpoint = ivrUserEndpoint;
                return result;
            }
            catch (Exception ex)
            {
                // As in the Id lookup, the not-found HttpError thrown above also lands here and is
                // rewrapped as 404.
                log.Error(string.Format("error in GetIvrUserEndpointBySipUri"));
                throw new HttpError(
                    HttpStatusCode.NotFound,
                    new ArgumentException(
                        "error in GetIvrUserEndpointBySipUri", ex));
            }
        }

        /// <summary>Create IvrUserEndpoint.</summary>
        /// <param name="request">The IvrUserEndpoint to be created.</param>
        /// <returns>Id of the generated IvrUserEndpoint</returns>
        public CreateResponse Post(CreateIvrUserEndpoints request)
        {
            CreateResponse result = new CreateResponse();
            // Ids are collected in request order, one per inserted row, and returned only after
            // the commit; an empty IvrUserEndpoints list commits nothing, still raises the change
            // event and returns an empty IdList.
            List<long> idList = new List<long>(request.IvrUserEndpoints.Count);
            // Do inserts in one single transaction
            using (IDbTransaction dbTrans = Db.BeginTransaction())
            {
                try
                {
                    // GetLastInsertId is read right after each Insert on the same connection, so
                    // each collected id belongs to the row just written.
                    foreach (IvrUserEndpoint ivrUserEndpoint in request.IvrUserEndpoints)
                    {
                        // Write data into SQL
                        Db.Insert(ivrUserEndpoint);
                        // Get id of table, that was generated during insert
                        long ivrUserEndpointdId = Db.GetLastInsertId();
                        // Add id to response
                        idList.Add(ivrUserEndpointdId);
                    }
                    // Commit comes before the event, so listeners never react to rows that could
                    // still be rolled back.
                    dbTrans.Commit();

                    // All Db inserts were successful, raise event
                    if (IvrUserEndpointDbChanged != null)
                    {
                        // Handlers run synchronously here, before the response is built and
                        // returned.
                        IvrUserEndpointDbChanged(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    // Roll back the transaction.
                    try
                    {
                        // Rollback undoes every Insert made so far in this batch, so a failure on
                        // the third of five rows leaves none of them stored.
                        dbTrans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType() +
                            " was encountered while attempting to roll back the transaction.", ex2);
                        // If the rollback itself fails, the rollback exception becomes the inner
                        // error and this throw replaces the one below, so the client sees the
                        // rollback failure instead of the insert failure.
                        throw new HttpError(
                        HttpStatusCode.BadRequest,
                        new ArgumentException("Insert IvrUserEndpoint/s failed", ex2));
                    }
                    log.ErrorException("An exception of type " + ex.GetType() +
                        " was encountered while inserting the data.", ex);
                    log.Error("Neither record was written to database.");
                    // Usual failure path: the insert error is logged and returned as 400
                    // BadRequest with that error nested inside.
                    throw new HttpError(
                        HttpStatusCode.BadRequest,
                        new ArgumentException("Insert IvrUserEndpoint/s failed", ex));
                }
                result.IdList = idList;
                return result;
            }
        }

        /// <summary>Update IvrUserEndpoint.</summary>
        /// <param name="request">The IvrUserEndpoint to be updated.</param>
        public void Put(ModifyIvrUserEndpoints request)
        {
            // The outer try also catches the HttpErrors thrown by the inner catch, so every
            // failure of Put reaches the client as a 400 carrying "Error in
            // ModifyIvrUserEndpoints", with the more specific error nested inside.
            try
            {
                using (IDbTransaction dbTrans = Db.BeginTransaction())
                {
                    try
                    {
                        // Check if data exist
                        List<IvrUserEndpoint> ivrUserEndpointOld = Db.GetByIds<IvrUserEndpoint>(
                            request.IvrUserEndpoints.Select(a => a.Id));
                        // GetByIds returns only stored rows, so any requested Id without a row
                        // makes the counts differ and rejects the whole batch before anything is
                        // written; a batch listing one Id twice is rejected the same way, since
                        // that row comes back only once.
                        if (ivrUserEndpointOld.Count != request.IvrUserEndpoints.Count)
                        {
                            throw new NotSupportedException(
                                "PUT only supports modifying existing data. Use POST to insert new data");
                        }
                        // Modify data
                        foreach (IvrUserEndpoint ivrUserEndpoint in request.IvrUserEndpoints)
                        {
                            // Perhaps not the most elegant way of doing it, but it ensures only allowed columns are updates
                            if (ivrUserEndpointOld.FirstOrDefault(q => q.Id == ivrUserEndpoint.Id) != null)
                            {
                                // Don't allow modifications of SipUri, because ID lookups in RuleEngine wouldn't work anymore
                                if (!ivrUserEndpointOld.FirstOrDefault(q => q.Id == ivrUserEndpoint.Id).SipUri.Equals(ivrUserEndpoint.SipUri, StringComparison.OrdinalIgnoreCase))
                                {
                                    // The comparison above ignores case, so a SipUri that differs
                                    // only in letter case passes, and the new spelling is written
                                    // by the update below.
                                    string message = string.Format("IvrUserEndpoint SipUri can't be modified");
                                    log.Warn(message);
                                    throw new ArgumentException(message);
                                }

                                // The first argument supplies the values, the second lambda names
                                // the columns to write, and the third is the WHERE condition,
                                // which limits each update to the row with the same Id.
                                Db.UpdateOnly(
                                    new IvrUserEndpoint
                                    {
                                        Id = ivrUserEndpoint.Id,
                                        SipUri = ivrUserEndpoint.SipUri,
                                        TelUri = ivrUserEndpoint.TelUri,
                                        DisplayName = ivrUserEndpoint.DisplayName,
                                        LongSpare1 = ivrUserEndpoint.LongSpare1,
                                        LongSpare2 = ivrUserEndpoint.LongSpare2,
                                        StringSpare1 = ivrUserEndpoint.StringSpare1,
                                        StringSpare2 = ivrUserEndpoint.StringSpare2,
                                        StringSpare3 = ivrUserEndpoint.StringSpare3,
                                        IvrUserEndpointData = ivrUserEndpoint.IvrUserEndpointData
                                    },
                                    userEndpoint => new
                                    {
                                        userEndpoint.Id,
                                        userEndpoint.SipUri,
                                        userEndpoint.TelUri,
                                        userEndpoint.DisplayName,
                                        userEndpoint.LongSpare1,
                                        userEndpoint.LongSpare2,
                                        userEndpoint.StringSpare1,
                                        userEndpoint.StringSpare2,
                                        userEndpoint.StringSpare3,
                                        userEndpoint.IvrUserEndpointData
                                    },
                                    userEndpoint => userEndpoint.Id == ivrUserEndpoint.Id);
                            }
                            else
                            {
                                string message = "PUT only supports modifying existing data. Use POST to insert new data";
                                log.Warn(message);
                                throw new ArgumentException(message);
                            }
                        }
                        // Commit follows only after every row has passed the checks and been
                        // updated, so one bad row in a batch leaves all rows unchanged.
                        dbTrans.Commit();

                        // All Db updates were successful, raise event
                        if (IvrUserEndpointDbChanged != null)
                        {
                            IvrUserEndpointDbChanged(this, EventArgs.Empty);
                        }
                    } // End of try
                    catch (Exception ex)
                    {
                        // Roll back the transaction.
                        try
                        {
                            dbTrans.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            log.ErrorException("An exception of type " + ex2.GetType() +
                                " was encountered while attempting to roll back the transaction.", ex2);
                            // As in Post, a failed rollback replaces the original error as the
                            // inner exception.
                            throw new HttpError(
                            HttpStatusCode.BadRequest,
                            new ArgumentException("Update IvrUserEndpoint/s failed", ex2));
                        }
                        log.ErrorException("An exception of type " + ex.GetType() +
                            " was encountered while updating the data.", ex);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(
                            HttpStatusCode.BadRequest,
                            new ArgumentException("Update IvrUserEndpoint/s failed", ex));
                    }
                } // End of using
            }
            catch (Exception ex)
            {
                string message = "Error in ModifyIvrUserEndpoints";
                log.Error(message);
                throw new HttpError(
                    HttpStatusCode.BadRequest,
                    new ArgumentException(message, ex));
            }
        }

        /// <summary>Delete IvrUserEndpoint via Url.</summary>
        /// <param name="request">The id of the IvrUserEndpoint to be deleted.</param>
        public void Delete(DeleteIvrUserEndpointsViaUrl request)
        {
            // Both delete routes differ only in where IdList is read from and share DoDelete.
            DoDelete(request.IdList);
        }

        /// <summary>Delete IvrUserEndpoint via Body.</summary>
        /// <param name="request">The id of the IvrUserEndpoint to be deleted.</param>
        public void Delete(DeleteIvrUserEndpointsViaBody request)
        {
            DoDelete(request.IdList);
        }

        /// <summary>
        /// Returns normally only after a committed delete; every other path throws, and a null or
        /// empty IdList goes straight to the BadRequest at the end.
        /// </summary>
        private void DoDelete(List<long> IdList)
        {
            if (IdList != null && IdList.Count > 0)
            {
                // Do delete in one single transaction
                using (IDbTransaction dbTrans = Db.BeginTransaction())
                {
                    try
                    {
                        // First try to remove link to deleted records
                        foreach (long IvrUserEndpointId in IdList)
                        {
                            // Every TableIvr row pointing at each endpoint is cleared.
                            foreach (TableIvr ivr in Db.SelectParam<TableIvr>(q => q.IvrUserEndpointId == IvrUserEndpointId))
                            {
                                // Clearing the link before the delete keeps TableIvr rows from
                                // pointing at a removed endpoint; these updates share the
                                // transaction, so a later failure restores the links too.
                                ivr.IvrUserEndpointId = null;
                                Db.Update(ivr);
                            }
                        }
                        // Remove records
                        Db.DeleteByIds<IvrUserEndpoint>(IdList);
                        // Ids with no stored endpoint raise no error; only the rows that exist are
                        // removed.
                        dbTrans.Commit();

                        // All Db changes were successful, raise event
                        if (IvrUserEndpointDbChanged != null)
                        {
                            IvrUserEndpointDbChanged(this, EventArgs.Empty);
                        }
                        // This return keeps a successful delete from falling through to the no-id
                        // error below.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Roll back the transaction.
                        try
                        {
                            dbTrans.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            log.ErrorException("An exception of type " + ex2.GetType() +
                            		   " was encountered while attempting to roll back the transaction.", ex2);
                            throw new HttpError(
                            HttpStatusCode.BadRequest,
                            new ArgumentException("Transaction failed", ex2));
                        }
                        log.ErrorException("An exception of type " + ex.GetType() +
                            " was encountered while deleting the data.", ex);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(
                            HttpStatusCode.BadRequest,
                            new ArgumentException("Transaction failed", ex));
                    }
                }
            }
            // Reached only when IdList is null or empty, because the catch above always throws.
            log.Error("Can't delete IvrUserEndpoint/s cause no id had passed");
            throw new HttpError(
                HttpStatusCode.BadRequest,
                new ArgumentException("Can't delete IvrUserEndpoint/s cause no id had passed"));
        }
    }
}

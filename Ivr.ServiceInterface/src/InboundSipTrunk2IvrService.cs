/*
 * Manages InboundSipTrunk2Ivr rows, which pair a URI with an IVR id, through ServiceStack get,
 * post, put and delete operations backed by OrmLite. Writes run in one transaction and do their
 * reads and writes through trans.Connection, so validation queries see rows inserted earlier in
 * the same batch. Before each insert or update the row is checked in order: its IvrId must name an
 * existing TableIvr row, its Uri is given a sip: or tel: scheme if it has none and is parsed with
 * UCMA's RealTimeAddress, and no other row may hold the same URI ignoring case. A failure in a
 * write rolls back the whole batch and reaches the client as a 400 HttpError; a lookup by a
 * missing id returns 404.
 */
using System;
using System.Collections.Generic;
using Ivr.ServiceModel.Operations;
using ServiceStack.OrmLite;
using ServiceStack.Common.Web;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceInterface;
using System.Linq;
using System.Net;
using Microsoft.Rtc.Signaling;
using System.Text.RegularExpressions;
using System.Data;
using NLog;
using System.Runtime.CompilerServices;

namespace Ivr.ServiceInterface
{
    /// <summary>
    /// InboundSipTrunk2IvrService
    /// </summary>
    public class InboundSipTrunk2IvrService : Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
    
        //service methods

        public GetAllInboundSipTrunk2IvrResponse Get(GetAllInboundSipTrunk2Ivr request)
        {
            GetAllInboundSipTrunk2IvrResponse response = new GetAllInboundSipTrunk2IvrResponse();

            List<InboundSipTrunk2Ivr> list = null;
            try
            {

                // Same selection order as the holiday list read: ids first, then paging when both
                // Start and Count are set, otherwise the full table.
                if (request.IdList != null && request.IdList.Count > 0)
                {
                    list = Db.GetByIds<InboundSipTrunk2Ivr>(request.IdList);
                }
                else
                {
                    //paging support 
                    if (request.Start != null && request.Count != null)
                    {
                        // Start is the offset and Count the row limit; Start=0, Count=50 returns
                        // the first 50 rows.
                        list = Db.Select<InboundSipTrunk2Ivr>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
                    }
                    else
                    {
                        list = Db.Select<InboundSipTrunk2Ivr>();
                    }
                }

                // The list is assigned directly rather than appended, so the response carries
                // exactly what the query returned.
                response.InboundSipTrunk2IvrList = list;
            }
            catch (Exception ex)
            {
                string errMsg = "error in GetAllInboundSipTrunk2Ivr";
                log.WarnException(errMsg, ex);
                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(errMsg, ex));
            }

            return response;
        }

        public GetInboundSipTrunk2IvrResponse Get(GetInboundSipTrunk2IvrById request)
        {
            GetInboundSipTrunk2IvrResponse response = new GetInboundSipTrunk2IvrResponse();

            try
            {
                InboundSipTrunk2Ivr inboundSipTrunk2Ivr = Db.IdOrDefault<InboundSipTrunk2Ivr>(request.Id);
                if (inboundSipTrunk2Ivr == null)
                {
                    string err = "InboundSipTrunk2Ivr does not exist";
                    log.Error(err);
                    throw new HttpError(System.Net.HttpStatusCode.NotFound, new ArgumentException(err));
                }

                response.InboundSipTrunk2Ivr = inboundSipTrunk2Ivr;

            }
            catch (HttpError)
            {
                // Keeps the 404 from being turned into a 400 by the catch below.
                throw;
            }
            catch (Exception ex)
            {
                string errMsg = "error in GetInboundSipTrunk2IvrById";
                log.WarnException(errMsg, ex);
                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(errMsg, ex));
            }

            return response;
        }

        public CreateResponse Post(CreateInboundSipTrunks2Ivrs request)
        {
            CreateResponse response = new CreateResponse();

            // Ids are collected in request order, one per created row.
            List<Int64> createdSipTrunks2IvrsCreatedIds = new List<Int64>(request.InboundSipTrunk2IvrList.Count);
            using (var trans = Db.BeginTransaction())
            {
                try
                {
                    Int64 id;
                    foreach (var inboundSipTrunk2Ivr in request.InboundSipTrunk2IvrList)
                    {
                        // Order matters. The URI is normalised before the duplicate check, so the
                        // check compares the form that will be stored. All three checks run on
                        // trans.Connection inside the transaction, so a URI inserted earlier in
                        // this batch already counts as taken. Example: entries 'user@host' and
                        // 'sip:USER@host' in one POST both end up with a sip: prefix, and the
                        // second is rejected.
                        CheckIfIvrExists(inboundSipTrunk2Ivr, trans);
                        ValidateUri(inboundSipTrunk2Ivr, trans);
                        ValidateDuplicateUriCaseSensitive(inboundSipTrunk2Ivr, trans);

                        // The row is saved with the Uri that ValidateUri may have just prefixed,
                        // so rows written here carry a scheme.
                        trans.Connection.Insert<InboundSipTrunk2Ivr>(inboundSipTrunk2Ivr);
                        // Read on the same connection right after the insert, so it returns this
                        // row's key.
                        id = trans.Connection.GetLastInsertId();
                        createdSipTrunks2IvrsCreatedIds.Add(id);
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception exRollback)
                    { 
                        log.ErrorException("An exception of type " + exRollback.GetType() + " was encountered while attempting to roll back the transaction.", exRollback);
                        // A failed rollback replaces the original error, and the insert failure is
                        // not logged.
                        throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Insert InboundSipTrunk2Ivr/s failed", exRollback));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() + " was encountered while inserting the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Insert InboundSipTrunk2Ivr/s failed", ex));
                }

                response.IdList = createdSipTrunks2IvrsCreatedIds;
                return response;
            }
        }

        public void Put(ModifyInboundSipTrunks2Ivrs request)
        {
            using (var trans = Db.BeginTransaction())
            {
                try
                {

                    // Existence is checked for the whole batch before any row is validated or
                    // updated.
                    var existingInboundSipTrunks2Ivrs = trans.Connection.GetByIds<InboundSipTrunk2Ivr>(request.InboundSipTrunk2IvrList.Select(q => q.Id));

                    //if no records or the number of records found is not the same as the number being modified
                    if (existingInboundSipTrunks2Ivrs == null || existingInboundSipTrunks2Ivrs.Count != request.InboundSipTrunk2IvrList.Count)
                    {
                        string err = "PUT only supports modifying existing data. Use POST to insert new data";
                        log.Error(err);
                        // Example: two entries sent but one id found gives 1 != 2. The exception
                        // is caught below and turned into a 400 after rollback.
                        throw new NotSupportedException(err);
                    }

                    foreach (var inboundSipTrunk2Ivr in request.InboundSipTrunk2IvrList)
                    {                        
                        // Same checks as Post, so an update cannot point to a missing IVR or take
                        // another row's URI. A row keeping its own URI passes, because the
                        // duplicate check allows a match with the same Id.
                        CheckIfIvrExists(inboundSipTrunk2Ivr, trans);
                        ValidateUri(inboundSipTrunk2Ivr, trans);
                        ValidateDuplicateUriCaseSensitive(inboundSipTrunk2Ivr, trans);
                        // Each row is updated right after its own checks, and nothing is committed
                        // until every row has passed.
                        trans.Connection.Update<InboundSipTrunk2Ivr>(inboundSipTrunk2Ivr);
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception exRollback)
                    {
                        log.ErrorException("An exception of type " + exRollback.GetType() + " was encountered while attempting to roll back the transaction.", exRollback);
                        throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Update InboundSipTrunk2Ivr/s failed", exRollback));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() + " was encountered while updating the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Update InboundSipTrunk2Ivr/s failed", ex));
                }
            }
        }

        public void Delete(DeleteInboundSipTrunk2IvrViaBody request)
        {
            DoDelete(request.IdList);
        }

        public void Delete(DeleteInboundSipTrunk2IvrViaUrl request)
        {
            DoDelete(request.IdList);
        }

        /// <summary>
        /// Both delete operations land here. Unlike the holiday delete, no reference check is made:
        /// the listed ids are removed in one statement and committed together. A null or empty list
        /// gives 400 without opening a transaction.
        /// </summary>
        private void DoDelete(List<Int64> IdList)
        {
            if (IdList != null && IdList.Count > 0)
            {
                using (var trans = Db.BeginTransaction())
                {
                    try
                    {
                        trans.Connection.DeleteByIds<InboundSipTrunk2Ivr>(IdList);
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception exRollback)
                        {
                            log.ErrorException("An exception of type " + exRollback.GetType() + " was encountered while attempting to roll back the transaction.", exRollback);
                            throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", exRollback));
                        }

                        log.ErrorException("An exception of type " + ex.GetType() + " was encountered while deleting the data.", ex);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));
                    }
                }
            }
            else
            {
                string errMsg = "Can't delete InboundSipTrunk2Ivr/s cause no id had passed";
                log.Error(errMsg);
                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(errMsg));
            }
        }


        /// <summary>
        /// Adds a scheme when the URI has none, choosing sip: if any ASCII letter appears and tel:
        /// otherwise, then validates it with the matching UCMA check. Examples: 'user@host' becomes
        /// 'sip:user@host' and '+4420123' becomes 'tel:+4420123'. The prefix test ignores case, so
        /// 'SIP:user@host' is left as is and validated as SIP. The Uri is changed on the object
        /// passed in, which Post and Put then store. A null Uri throws on StartsWith, and the
        /// caller's catch handles it.
        /// </summary>
        private void ValidateUri(InboundSipTrunk2Ivr inboundSipTrunk2Ivr, IDbTransaction trans)
        {
            if (!inboundSipTrunk2Ivr.Uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) && !inboundSipTrunk2Ivr.Uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            {
                Match m = Regex.Match(inboundSipTrunk2Ivr.Uri, "[a-zA-Z]");
                //if there's a letter we assume sip otherwise we will assume tel
                if (m.Success)
                {
                    inboundSipTrunk2Ivr.Uri = "sip:" + inboundSipTrunk2Ivr.Uri;
                    //throw in case of error
                    ValidateUriUcma(inboundSipTrunk2Ivr.Uri, false);
                }
                else
                {
                    inboundSipTrunk2Ivr.Uri = "tel:" + inboundSipTrunk2Ivr.Uri;
                    //throw in case of error
                    ValidateUriUcma(inboundSipTrunk2Ivr.Uri, true);
                }
            }
            else
            {
                //throw in case of error
                if (inboundSipTrunk2Ivr.Uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                {
                    ValidateUriUcma(inboundSipTrunk2Ivr.Uri, true);
                }
                else
                {
                    ValidateUriUcma(inboundSipTrunk2Ivr.Uri, false);
                }
            }
        }

        /// <summary>
        /// Builds a RealTimeAddress from the text and requires PhoneUri to be non-null for tel
        /// URIs, or Uri for SIP ones. Exceptions from here, including any from the constructor,
        /// propagate to the catch in Post or Put, which rolls back and returns 400.
        /// </summary>
        private void ValidateUriUcma(string uri, bool isPhone)
        {
            RealTimeAddress rta = new RealTimeAddress(uri);
            if (isPhone)
            {
                if (rta.PhoneUri == null)
                {
                    throw new Exception($"invalid tel uri"); //exception will be catch up the stack
                }
            }
            else
            {
                if (rta.Uri == null)
                {
                    throw new Exception($"invalid sip uri"); //exception will be catch up the stack
                }
            }
        }

        private void CheckIfIvrExists(InboundSipTrunk2Ivr inboundSipTrunk2Ivr, IDbTransaction transaction)
        {
            try
            {
                // Looks up the TableIvr row by IvrId on the transaction's connection. A missing
                // row or a lookup error is logged and wrapped as a 400 HttpError, which the
                // caller's catch wraps once more.
                if (transaction.Connection.IdOrDefault<TableIvr>(inboundSipTrunk2Ivr.IvrId) == null)
                {
                    throw new Exception($"ivr id '{inboundSipTrunk2Ivr.IvrId}' doesn't exist");
                }
            }
            catch (Exception ex)
            {
                string errMsg = "error in CheckIfIvrExists";
                log.ErrorException(errMsg, ex);
                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(errMsg, ex));
            }
        }

        /// <summary>
        /// Both sides are lowered before comparing, so 'sip:Agent@host' and 'sip:agent@host' count
        /// as the same URI. Only the first match is examined.
        /// </summary>
        private void ValidateDuplicateUriCaseSensitive(InboundSipTrunk2Ivr inboundSipTrunk2Ivr, IDbTransaction trans)
        { 
            //we found sip trunk with the same uri. We compare here with ToLower() to deal with same letters comparison with different capital letters
            InboundSipTrunk2Ivr tmp = trans.Connection.SelectParam<InboundSipTrunk2Ivr>(q => q.Uri.ToLower() == inboundSipTrunk2Ivr.Uri.ToLower()).FirstOrDefault();

            //if same id we are changing table inbound sip trunk2ivr values 
            if (tmp != null)
            {
                // A match with the same Id is the row being updated and is allowed; any other Id
                // means a second row would hold the URI. On insert, the incoming Id is compared as
                // sent.
                if (tmp.Id != inboundSipTrunk2Ivr.Id)
                {
                    // Not wrapped here; the caller's catch rolls back and reports it as a 400
                    // insert or update failure.
                    throw new NotSupportedException("URI unique constraint violation");
                }
            }
        }
    }
}

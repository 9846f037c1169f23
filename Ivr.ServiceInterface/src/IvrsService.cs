/*
 * Exposes create, modify, revert, validate, lookup and delete operations on stored IVR records
 * through ServiceStack and the OrmLite connection `Db`. Create, modify and temp-edit writes first
 * check that any referenced IvrUserEndpoint row exists. Full modifications and tree checks are
 * judged by subscribers of the static IvrValidateEvent, which share one IvrValidatorAnswer that
 * starts out valid. Reads mark a record as Modified when it holds an IvrTreeTemp, and IvrRevert
 * clears that column. Failures are logged through NLog and surface as HttpError, often wrapped
 * twice: once by an inner transaction handler and again by the method's outer catch.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Data;
using System.Linq;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceModel;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;
using NLog;



using Ivr.ServiceModel.Types;
using Ivr.ServiceModel.Operations;



namespace Ivr.ServiceInterface
{

    /// <summary>
    /// ServiceStack picks the Get, Post, Put or Delete method whose parameter type matches the
    /// incoming request DTO, so the several Put overloads each serve a different operation.
    /// </summary>
    public class IvrsService : Service
    {
        /// <summary>
        /// Static, so every service instance writes to the same class logger.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so handlers attached once apply to every request on every instance; they receive
        /// the same answer object that InvokeValidateEvent returns, so whatever they set on it is
        /// what callers read.
        /// </summary>
        public static event EventHandler<IvrValidateEventArgs> IvrValidateEvent;

        /// <summary>
        /// Runs the endpoint check, the insert and the read of the new id inside one transaction,
        /// so a failed check leaves nothing written. Any inner failure becomes a 400 HttpError,
        /// which the outer catch wraps again into a 400 carrying "Error in CreateIvr".
        /// </summary>
        public CreateIvrResponse Post(CreateIvr request)
        {
            CreateIvrResponse response = new CreateIvrResponse();

            try
            {
                using (IDbTransaction dbTrans = Db.BeginTransaction())
                {
                    try
                    {
                        // Runs before the insert so that a reference to a missing endpoint throws
                        // and the transaction rolls back with no row written.
                        ValidateIvrUserEndpointId(request.Ivr.IvrUserEndpointId);

                        Db.Insert(request.Ivr);

                        //get id of inserted ivr
                        response.Id = Db.GetLastInsertId();
                        // Committed only after the id has been read on the same connection, so the
                        // id belongs to this insert.
                        dbTrans.Commit();
                    }
                    catch (Exception ex)
                    {
                        // If the rollback itself throws, the rollback error rather than the
                        // original one becomes the inner exception of the 400.
                        try { dbTrans.Rollback(); }
                        catch (Exception ex2)
                        {
                            log.ErrorException("An exception of type " + ex2.GetType() + " was encountered while attempting to roll back the transaction.", ex2);
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert Ivr/s failed", ex2));
                        }

                        log.ErrorException("An exception of type " + ex.GetType() + " was encountered while inserting the data.", ex);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert Ivr/s failed", ex));
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                string errorMsg = "Error in CreateIvr";
                log.Warn(errorMsg, ex);

                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(errorMsg, ex));
            }
        }

        /// <summary>
        /// Unlike Post, endpoint and validation failures here are not thrown; they come back in the
        /// response body with status 400. No transaction is opened, and the row is updated only
        /// when both checks pass.
        /// </summary>
        public ModifyIvrResponse Put(ModifyIvr request)
        {
            try
            {
                ModifyIvrResponse response = new ModifyIvrResponse();

                // Validators run before the endpoint check, so subscribers see the request even
                // when the endpoint lookup later rejects it.
                IvrValidatorAnswer iva = InvokeValidateEvent(request.Ivr);

                if (request.Ivr.IvrUserEndpointId.HasValue && (Db.GetByIdOrDefault<IvrUserEndpoint>(request.Ivr.IvrUserEndpointId) == null))
                {
                    string errorMessage = string.Format("IvrUserEndpoint '{0}' doesn't exist", request.Ivr.IvrUserEndpointId);
                    log.Warn(errorMessage);

                    ErrorDesc errorDesc = new ErrorDesc();
                    errorDesc.Errors.Add(errorMessage);

                    Exception exception = new Exception(errorMessage);

                    response.IsValid = false;
                    response.Exception = exception;
                    response.Errors.Add(errorDesc);

                    // Setting the status on the raw response while still returning the DTO lets
                    // the client receive both the 400 and the error list.
                    base.Response.StatusCode = 400;

                    return response;
                }

                if (iva.IsValid)
                {
                    // Writes every column of the record, matched by its primary key.
                    Db.Update(request.Ivr);
                    response.IsValid = true;

                    return response;
                }
                else
                {
                    // Passes on the exception and error list that the validators attached to the
                    // answer.
                    log.Warn(string.Format("Ivr not valid. More details:{0}", iva.Exception.Message));
                    response.IsValid = false;
                    response.Exception = iva.Exception;
                    response.Errors = iva.Errors;

                    base.Response.StatusCode = 400;

                    return response;
                }
            }
            catch (Exception ex)
            {
                string errorMsg = "Error in ModifyIvr";
                log.WarnException(errorMsg, ex);

                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(errorMsg, ex));
            }
        }

        /// <summary>
        /// UpdateOnly writes just the listed columns of the row whose Id matches. IvrTree is not
        /// among them, so the published tree stays as stored while IvrTreeTemp takes the edit. For
        /// example, after this call sets IvrTreeTemp, GetIvrById reports Modified = true until
        /// IvrRevert clears it.
        /// </summary>
        public void Put(ModifyIvrTemp request)
        {
            try
            {
                // Throws before any write; the catch below turns that into a 400.
                ValidateIvrUserEndpointId(request.Ivr.IvrUserEndpointId);

                Db.UpdateOnly(new TableIvr()
                {
                    Id = request.Ivr.Id,
                    Name = request.Ivr.Name,
                    IvrUserEndpointId = request.Ivr.IvrUserEndpointId,
                    Description = request.Ivr.Description,
                    IsEnabled = request.Ivr.IsEnabled,
                    IvrTreeTemp = request.Ivr.IvrTreeTemp,
                    IvrData = request.Ivr.IvrData,
                }, i => new {
                    Id = i.Id,
                    Name = i.Name, 
                    IvrUserEndpoint = i.IvrUserEndpointId,
                    Description= i.Description,
                    IsEnabled=i.IsEnabled,
                    IvrTreeTemp=i.IvrTreeTemp,
                    IvrData=i.IvrData
                }, i => i.Id == request.Ivr.Id);

            }
            catch (Exception ex)
            {
                string errorMsg = "Error in ModifyIvrTemp";
                log.WarnException(errorMsg, ex);

                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(errorMsg, ex));
            }
        }

        /// <summary>
        /// Matches rows by name with both sides lowercased, so a request for "Main" also updates a
        /// row named "MAIN", and every row with that name is changed. Failures map to 404 here, not
        /// 400.
        /// </summary>
        public void Put(ModifyIvrIsEnabled request)
        {
            try
            {
                Db.UpdateOnly(new TableIvr()
                {
                    IsEnabled = request.IsEnabled,
                }, i => new
                {
                    IsEnabled = i.IsEnabled,
                }, i => i.Name.ToLower() == request.Name.ToLower());
            }
            catch (Exception ex)
            {
                string errorMsg = "Error in ModifyIvrIsEnabled";
                log.WarnException(errorMsg, ex);

                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMsg, ex));
            }
        }

        /// <summary>
        /// Discards pending edits by nulling IvrTreeTemp in a transaction. A missing id traces as
        /// follows: HttpError 404 thrown inside, caught by the inner handler, rolled back, rethrown
        /// as 400 "IvrRevert failed", then caught by the outer handler and rethrown as 404 "Error
        /// in IvrRevert".
        /// </summary>
        public void Put(IvrRevert request)
        {
            try
            {
                using (IDbTransaction dbTrans = Db.BeginTransaction())
                {
                    try
                    {

                        TableIvr tableIvr = Db.GetByIdOrDefault<TableIvr>(request.Id);
                        if (tableIvr != null)
                        {
                            // Clearing the temp copy when IvrTree is null would leave the record
                            // with no tree at all, so the revert is refused.
                            if (tableIvr.IvrTree == null)
                            {
                                string errorMessage = string.Format("IvrTree of ivr with id {0} is null, can't do revert", request.Id);
                                log.Warn(errorMessage);
                                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMessage));
                            }
                            //null is to revert
                            tableIvr.IvrTreeTemp = null;
                            // Writes back the whole loaded row, so IvrTreeTemp is the only column
                            // whose value changes.
                            Db.Update(tableIvr);
                        }
                        else
                        {
                            string errorMessage = string.Format("Ivr with id {0} doesn't exist", request.Id);
                            log.Warn(errorMessage);
                            throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMessage));
                        }

                        dbTrans.Commit();
                    }
                    catch (Exception ex)
                    {
                        try { dbTrans.Rollback(); }
                        catch (Exception ex2)
                        {
                            log.ErrorException("An exception of type " + ex2.GetType() + " was encountered while attempting to roll back the transaction.", ex2);
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("IvrRevert failed", ex2));
                        }

                        log.ErrorException("An exception of type " + ex.GetType() + " was encountered while inserting the data.", ex);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("IvrRevert failed", ex));
                    }
                }
            }
            catch (Exception ex)
            {
                string errorMsg = "Error in IvrRevert";
                log.WarnException(errorMsg, ex);

                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMsg, ex));
            }
        }

        /// <summary>
        /// Runs the validators on a throwaway TableIvr that holds only the submitted tree; nothing
        /// is stored. An invalid answer is returned as a normal response, and only an exception
        /// during validation produces an error.
        /// </summary>
        public IvrTreeValidateResponse Put(IvrTreeValidate request)
        {
            IvrTreeValidateResponse response = new IvrTreeValidateResponse();
            try
            {
                TableIvr ivr = new TableIvr();
                ivr.IvrTree = request.IvrTree;
                IvrValidatorAnswer va = InvokeValidateEvent(ivr);

                response.IvrValidatorAnswer = va;

                return response;
            }
            catch (Exception ex)
            {
                string errorMsg = "Error in IvrTreeValidate";
                log.WarnException(errorMsg, ex);

                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMsg, ex));
            }
        }

        /// <summary>
        /// A missing row throws a 404 that the catch below wraps in a second 404. A found row is
        /// copied into the response type and flagged as modified when it holds a pending tree.
        /// </summary>
        public GetIvrResponse Get(GetIvrById request)
        {
            GetIvrResponse response = new GetIvrResponse();
            IvrWithModifyFlag ivrWithFlag = new IvrWithModifyFlag();
            try
            {
                TableIvr tableIvr = Db.IdOrDefault<TableIvr>(request.Id);
                if (tableIvr == null)
                {
                    string errorMessage = "ivr does not exist";
                    log.Warn(errorMessage);
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMessage));
                }

                ivrWithFlag.CopyIvr(tableIvr);
                ivrWithFlag = CheckIfIvrModified(tableIvr, ivrWithFlag);

                response.Ivr = ivrWithFlag;
            }
            catch (Exception ex)
            {
                string errorMsg = "Error in GetIvrById";
                log.WarnException(errorMsg, ex);

                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMsg, ex));
            }

            return response;
        }

        /// <summary>
        /// Resolves in two steps: the endpoint whose SIP URI matches without regard to case, then
        /// the IVR that references that endpoint's Id. If several rows match either query, only the
        /// first one returned is used.
        /// </summary>
        public GetIvrResponse Get(GetIvrBySipUri request)
        {
            GetIvrResponse response = new GetIvrResponse();
            IvrWithModifyFlag ivrWithFlag = new IvrWithModifyFlag();
            try
            {
                IvrUserEndpoint tableIvrUserEndpoint = Db.SelectParam<IvrUserEndpoint>(q => q.SipUri.ToLower() == request.SipUri.ToLower()).FirstOrDefault();
                if (tableIvrUserEndpoint == null)
                {
                    string errorMessage = string.Format("user endpoint '{0}' does not exist", request.SipUri);
                    log.Warn(errorMessage);
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMessage));
                }

                // The lambda reads tableIvrUserEndpoint.Id, which is why the null check above must
                // come first.
                TableIvr tableIvr = Db.SelectParam<TableIvr>(q => q.IvrUserEndpointId == tableIvrUserEndpoint.Id).FirstOrDefault();
                if (tableIvr == null)
                {
                    string errorMessage = string.Format("ivr '{0}' does not exist", request.SipUri);
                    log.Warn(errorMessage);
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMessage));
                }

                ivrWithFlag.CopyIvr(tableIvr);
                ivrWithFlag = CheckIfIvrModified(tableIvr, ivrWithFlag);

                response.Ivr = ivrWithFlag;
            }
            catch (Exception ex)
            {
                string errorMsg = "Error in GetIvrBySipUri";
                log.WarnException(errorMsg, ex);

                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMsg, ex));
            }

            return response;
        }

        /// <summary>
        /// Returns the stored rows as they are, without the Modified flag.
        /// </summary>
        public GetIvrsResponse Get(GetIvrs request)
        {
            GetIvrsResponse response = new GetIvrsResponse();
            try
            {
                List<TableIvr> tableIvrs = Db.Select<TableIvr>();

                response.Ivrs = tableIvrs;
            }
            catch (Exception ex)
            {
                string errorMsg = "Error in GetIvrs";
                log.WarnException(errorMsg, ex);

                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMsg, ex));
            }

            return response;
        }

        /// <summary>
        /// Builds the reduced list, setting each entry's flag before the limited copy; the list is
        /// presized to the row count.
        /// </summary>
        public GetIvrsLimitedResponse Get(GetIvrsLimited request)
        {
            GetIvrsLimitedResponse response = new GetIvrsLimitedResponse();
            try
            {
                List<TableIvr> tableIvrs = Db.Select<TableIvr>();
                List<IvrWithModifyFlag> ivrsWithFlag = new List<IvrWithModifyFlag>(tableIvrs.Count);

                foreach (TableIvr tableIvr in tableIvrs)
                {
                    IvrWithModifyFlag ivrWithFlag = new IvrWithModifyFlag();

                    // The same instance comes back, so this assignment only keeps the reference.
                    ivrWithFlag = CheckIfIvrModified(tableIvr, ivrWithFlag);

                    ivrWithFlag.CopyIvrLimited(tableIvr);
                    ivrsWithFlag.Add(ivrWithFlag);
                }

                response.Ivrs = ivrsWithFlag;
            }
            catch (Exception ex)
            {
                string errorMsg = "error in GetIvrsLimited";
                log.WarnException(errorMsg, ex);

                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(errorMsg, ex));
            }
            return response;
        }

        /// <summary>
        /// The two delete request types differ only in how they carry IdList; both hand it to
        /// DeleteIvrs.
        /// </summary>
        public void Delete(DeleteIvrsViaBody request)
        {
            DeleteIvrs(request.IdList);
        }

        /// <summary>
        /// Same path as the other delete, so both share its all-or-nothing rule.
        /// </summary>
        public void Delete(DeleteIvrsViaUrl request)
        {
            DeleteIvrs(request.IdList);
        }

        /// <summary>
        /// Checks every id for InboundSipTrunk2Ivr references before deleting anything; a single
        /// referenced id aborts the whole batch. For ids [1, 2, 3] with 2 referenced, the loop
        /// throws at 2, id 3 is never checked, the transaction rolls back, and the caller gets a
        /// 400. There is no outer catch, so the HttpError is wrapped only once.
        /// </summary>
        private void DeleteIvrs(List<long> IdList)
        {
            using (IDbTransaction dbTrans = Db.BeginTransaction())
            {
                try
                {
                    foreach (long ivrId in IdList)
                    {
                        // Runs through dbTrans.Connection so the reference check takes place on
                        // the transaction's connection.
                        InboundSipTrunk2Ivr tableInboundSipTrunk2Ivr = dbTrans.Connection.SelectParam<InboundSipTrunk2Ivr>(q => q.IvrId == ivrId).FirstOrDefault();
                        if (tableInboundSipTrunk2Ivr != null)
                        {
                            throw new Exception(string.Format("Cannot delete IVR with Id '{0}' because it used in table 'InboundSipTrunk2Ivr'", ivrId));
                        }
                    }

                    // Reached only when no id is referenced, so either all listed rows go or none
                    // do.
                    dbTrans.Connection.DeleteByIds<TableIvr>(IdList);
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    try { dbTrans.Rollback(); }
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

        /// <summary>
        /// A null id is accepted, meaning the IVR has no endpoint; a non-null id must match an
        /// existing IvrUserEndpoint. It throws a plain Exception, which callers turn into an
        /// HttpError.
        /// </summary>
        private void ValidateIvrUserEndpointId(long? ivrUserEndpointId)
        {
            if (ivrUserEndpointId.HasValue && (Db.GetByIdOrDefault<IvrUserEndpoint>(ivrUserEndpointId) == null))
            {
                string errorMessage = string.Format("IvrUserEndpoint '{0}' doesn't exist", ivrUserEndpointId);
                log.Warn(errorMessage);
                throw new Exception(errorMessage);
            }
        }

        /// <summary>
        /// With no subscribers the answer always stays valid. Otherwise the multicast invoke calls
        /// every handler in turn on the same answer, so any one of them can mark it invalid and
        /// later handlers see that change.
        /// </summary>
        private IvrValidatorAnswer InvokeValidateEvent(TableIvr ivr)
        {
            IvrValidatorAnswer va = new IvrValidatorAnswer(ivr);

            va.IsValid = true; //be optimistic.
            //If the attached validator doesn't see any reason,
            //then setValid is not being invoked, 
            //therefor the ivr is valid

            if (IvrValidateEvent != null)
            {
                IvrValidateEventArgs e = new IvrValidateEventArgs();
                e.IvrToValidate = va;

                IvrValidateEvent.Invoke(this, e);
            }

            return va;
        }

        /// <summary>
        /// Modified is true exactly when IvrTreeTemp is non-null, meaning an unpublished edit is
        /// pending. The instance passed in is changed and returned.
        /// </summary>
        private IvrWithModifyFlag CheckIfIvrModified(TableIvr ivr, IvrWithModifyFlag ivrWithFlag)
        {
            if (ivr.IvrTreeTemp != null)
            {
                ivrWithFlag.Modified = true;
            }
            else
            {
                ivrWithFlag.Modified = false;
            }

            return ivrWithFlag;
        }
    }
}

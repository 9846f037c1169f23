/*
 * Serves HTTP reads, creates, updates and deletes of WorkFlow rows through the Db connection of
 * the ServiceStack base class. The type of the request DTO picks the handler. Reads fetch rows by
 * id list, by page, by single id, by name or all at once, and every failure is reported as 404.
 * Creates and updates run the whole batch in one transaction. For each workflow they check its
 * enabled prompts and its holiday, queue and business-hour references before writing, and any
 * failure rolls back the entire batch. Deletes first scan the node configs of every IVR and refuse
 * if a node names a workflow being deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Ivr.Common;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using NLog;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceInterface
{
    /// <summary>
    /// ServiceStack sends each request DTO to the public Get, Post, Put or Delete overload that
    /// takes that type. Db is supplied by the Service base class.
    /// </summary>
    public class WorkFlowsService : Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public GetAllWorkFlowsResponse Get(GetAllWorkFlows request)
        {
            var response = new GetAllWorkFlowsResponse();
            try
            {
                // The branches are tried in order. A non-empty IdList wins over paging, and paging
                // needs both Start and Count, so with only one of them set every row is returned.
                if (request.IdList != null && request.IdList.Count > 0)
                {
                    var workFlows = Db.GetByIds<WorkFlow>(request.IdList);
                    response.WorkFlows.AddRange(workFlows);
                }
                else if (request.Start.HasValue && request.Count.HasValue)
                {
                    // Start is the offset and Count the maximum number of rows, so Start 20 and
                    // Count 10 skip 20 rows and return at most 10.
                    var workFlows = Db.Select<WorkFlow>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
                    response.WorkFlows.AddRange(workFlows);
                }
                else
                {
                    var workFlows = Db.Select<WorkFlow>();
                    response.WorkFlows.AddRange(workFlows);
                }

                return response;
            }
            catch (Exception exception)
            {
                // Any read failure is logged and reaches the client as a 404, with the original
                // exception nested inside.
                log.WarnException("error in GetAllWorkFlows", exception);
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetAllWorkFlows", exception));
            }
        }

        public GetWorkFlowResponse Get(GetWorkFlowById request)
        {
            var response = new GetWorkFlowResponse();
            WorkFlow workFlow;
            try
            {
                workFlow = Db.IdOrDefault<WorkFlow>(request.Id);

                // A missing id throws here, but the catch below also catches this HttpError. It
                // rethrows a fresh 404 with this one as its inner exception, so the client sees
                // the generic message.
                if (workFlow == null)
                {
                    string errorMessage = "Workflow does not exist";
                    log.Error(errorMessage);
                    throw new HttpError(HttpStatusCode.NotFound,
                        new ArgumentException(errorMessage));
                }
            }
            catch (Exception exception)
            {
                log.WarnException("error in GetWorkFlowById", exception);
                throw new HttpError(HttpStatusCode.NotFound,
                    new ArgumentException("error in GetWorkFlowById", exception));
            }
            response.WorkFlow = workFlow;
            return response;
        }

        public GetWorkFlowResponse Get(GetWorkFlowByName request)
        {
            var response = new GetWorkFlowResponse();
            WorkFlow workFlow;
            try
            {
                // FirstOrDefault yields a single row even when several rows share the name.
                workFlow = Db.FirstOrDefault<WorkFlow>(g => g.Name == request.Name);
                // As in the lookup by id, this not-found error is caught and rewrapped by the
                // catch below.
                if (workFlow == null)
                {
                    string errorMessage = "Workflow does not exist";
                    log.Warn(errorMessage);
                    throw new HttpError(HttpStatusCode.NotFound,
                        new ArgumentException("WorkFlow does not exist"));
                }
            }
            catch (Exception exception)
            {
                log.WarnException("error in GetWorkFlowByName", exception);
                throw new HttpError(HttpStatusCode.NotFound,
                    new ArgumentException("error in GetWorkFlowByName", exception));
            }
            response.WorkFlow = workFlow;
            return response;
        }

        public CreateResponse Post(CreateWorkFlows request)
        {
            var response = new CreateResponse();
            // idList keeps the new ids in request order, so the n-th returned id belongs to the
            // n-th submitted workflow.
            var idList = new List<long>(request.WorkFlows.Count);
            // One transaction spans the whole batch. If the third workflow is invalid, the inserts
            // of the first two are undone and no ids are returned.
            using (var dbTransaction = Db.BeginTransaction())
            {
                try
                {
                    foreach (var workFlow in request.WorkFlows)
                    {
                        // Throws an ArgumentException at the first enabled prompt missing for the
                        // workflow's language. The catch below turns it into a 400 after rollback.
                        ValidatePrompts(dbTransaction.Connection, workFlow);

                        // A HolidayId that is null, zero or negative means no holiday and skips
                        // the lookup. Any positive id must name an existing Holiday row.
                        if (workFlow.WorkFlowData.HolidayId != null &&
                            workFlow.WorkFlowData.HolidayId > 0)
                        {
                            if (Db.IdOrDefault<Holiday>(workFlow.WorkFlowData.HolidayId) == null)
                            {
                                string errorMessage = "Holiday Id does not exist";
                                log.Error(errorMessage);
                                throw new HttpError(HttpStatusCode.BadRequest,
                                    new ArgumentException("Holiday Id doesn't exist"));
                            }
                        }

                        // QueueId is checked without condition, so every workflow must point at an
                        // existing Queue.
                        if (Db.IdOrDefault<Queue>(workFlow.WorkFlowData.QueueId) == null)
                        {
                            string errorMessage = "Queue Id does not exist";
                            log.Error(errorMessage);
                            throw new HttpError(HttpStatusCode.BadRequest,
                                new ArgumentException("Queue Id doesn't exist"));
                        }

                        // Business hours follow the holiday rule: a null or non-positive id skips
                        // the check.
                        if (workFlow.WorkFlowData.BuisnessHourId != null &&
                            workFlow.WorkFlowData.BuisnessHourId > 0)
                        {
                            if (Db.IdOrDefault<BuisnessHour>(workFlow.WorkFlowData.BuisnessHourId) == null)
                            {
                                string errorMessage = "BuisnessHour Id does not exist";
                                log.Error(errorMessage);
                                throw new HttpError(HttpStatusCode.BadRequest,
                                    new ArgumentException("Buisness Hour Id doesn't exist"));
                            }
                        }

                        Db.Insert(workFlow);
                        // Read right after the insert so that the id belongs to this row before
                        // the next pass inserts another.
                        var workFlowId = Db.GetLastInsertId();
                        idList.Add(workFlowId);
                    }

                    // Runs only after every workflow in the batch has passed its checks and been
                    // inserted.
                    dbTransaction.Commit();
                }
                catch (Exception ex1)
                {
                    // Every failure lands here, including the HttpErrors thrown above. The batch
                    // is rolled back and the error is replaced by a generic 400 with the cause
                    // nested.
                    try
                    {
                        dbTransaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        // If the rollback itself fails, the 400 wraps the rollback exception
                        // instead of the original insert error.
                        log.ErrorException("An exception of type "
                            + ex2.GetType()
                            + " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert WorkFlow/s failed", ex2));
                    }

                    log.ErrorException("An exception of type "
                        + ex1.GetType()
                        + " was encountered while inserting the data.", ex1);
                    log.Error("Neither record was written to database.");

                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert WorkFlow/s failed", ex1));
                }

                // Reached only after a successful commit, since every failure path above throws.
                response.IdList = idList;
                return response;
            }
        }

        public void Put(ModifyWorkFlows request)
        {
            // As with creation, the updates of the whole batch commit together or not at all.
            using (var modifyTransaction = Db.BeginTransaction())
            {
                try
                {
                    // Loads all targeted rows in one query. Ids 5 and 9 where only 5 exists give 1
                    // row against 2 submitted, and the batch is rejected before anything is
                    // updated.
                    var oldWorkflows = Db.GetByIds<WorkFlow>(request.WorkFlows.Select(g => g.Id));
                    if (oldWorkflows == null || oldWorkflows.Count != request.WorkFlows.Count)
                    {
                        var errMessage = "PUT only supports modifying existing data. Use POST to insert new data";
                        log.Error(errMessage);
                        throw new NotSupportedException(errMessage);
                    }
                    foreach (var workFlow in request.WorkFlows)
                    {
                        ValidatePrompts(modifyTransaction.Connection, workFlow);

                        // Matches each item against the loaded rows. An id missing from them is
                        // refused even when the counts agreed.
                        var oldObject = oldWorkflows.FirstOrDefault(q => q.Id == workFlow.Id);
                        if (oldObject == null)
                        {
                            string errMessage = string.Format("PUT only supports modifying existing data. Use POST to insert new data, ID {0}", workFlow.Id);
                            log.Warn(errMessage);
                            throw new NotSupportedException(errMessage);
                        }
                        else if (!oldObject.Name.Equals(workFlow.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            // A name may change only in letter case, so 'Sales' to 'SALES' passes.
                            // The delete guard matches IVR node configs to workflows by name.
                            log.Warn("Workflow name cant be updated");
                            throw new NotSupportedException("Workflow name cant be updated");
                        }

                        // Uses the same reference checks as Post: holiday and business hour are
                        // optional when null or non-positive, and the queue is always required.
                        if (workFlow.WorkFlowData.HolidayId != null &&
                            workFlow.WorkFlowData.HolidayId > 0)
                        {
                            if (Db.IdOrDefault<Holiday>(workFlow.WorkFlowData.HolidayId) == null)
                            {
                                string errorMessage = "Holiday Id doesn't exist";
                                log.Error(errorMessage);
                                throw new HttpError(HttpStatusCode.BadRequest,
                                    new ArgumentException("Holiday Id doesn't exist"));
                            }
                        }

                        if (Db.IdOrDefault<Queue>(workFlow.WorkFlowData.QueueId) == null)
                        {
                            string errorMessage = "Queue Id doesn't exist";
                            log.Error(errorMessage);
                            throw new HttpError(HttpStatusCode.BadRequest,
                                new ArgumentException("Queue Id doesn't exist"));
                        }

                        if (workFlow.WorkFlowData.BuisnessHourId != null &&
                            workFlow.WorkFlowData.BuisnessHourId > 0)
                        {
                            if (Db.IdOrDefault<BuisnessHour>(workFlow.WorkFlowData.BuisnessHourId) == null)
                            {
                                string errorMessage = "BuisnessHour Id doesn't exist";
                                log.Error(errorMessage);
                                throw new HttpError(HttpStatusCode.BadRequest,
                                    new ArgumentException("Buisness Hour Id doesn't exist"));
                            }
                        }

                        // Reached only once every check for this workflow has passed. A failure in
                        // a later item still undoes this update through the rollback.
                        Db.Update(workFlow);
                    }

                    modifyTransaction.Commit();
                }
                catch (Exception ex1)
                {
                    // The NotSupportedExceptions from the existence and name checks, the
                    // ArgumentExceptions from the prompt checks and the HttpErrors all end here.
                    // They become the same generic 400 after rollback.
                    try
                    {

                        modifyTransaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type "
                            + ex2.GetType()
                            + " was encountered while attempting to roll back the transaction.", ex2);
                        // As in Post, a failed rollback replaces the update error with the
                        // rollback exception.
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update WorkFlow/s failed", ex2));
                    }
                    log.ErrorException("An exception of type "
                        + ex1.GetType()
                        + " was encountered while inserting the data.", ex1);
                    log.Error("Neither record was written to database.");

                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update WorkFlow/s failed", ex1));
                }
            }
        }

        /// <summary>
        /// Delete by body
        /// </summary>
        public void Delete(DeleteWorkFlowsViaBody request)
        {
            // Both delete forms share DoDelete and its reference guard.
            DoDelete(request.IdList);
        }

        /// <summary>
        /// Delete by url
        /// </summary>
        public void Delete(DeleteWorkFlowsViaUrl request)
        {
            DoDelete(request.IdList);
        }

        /// <summary>
        /// Deletes the given workflows unless an IVR node refers to one of them. A null or empty
        /// list, or ids that match no workflow, give a 400.
        /// </summary>
        private void DoDelete(List<long> IdList)
        {
            try
            {
                if (IdList != null && IdList.Count > 0)
                {
                    var workflows = Db.GetByIds<WorkFlow>(IdList);
                    // Goes ahead if at least one id exists. With ids 4 and 99 and only 4 present,
                    // only workflow 4 is checked against the IVRs, then the delete runs for the
                    // full id list.
                    if (workflows.Count > 0)
                    {
                        // Each IVR contributes one tree. The temporary tree is searched only when
                        // the main tree or its node list is null.
                        foreach (var ivr in Db.Select<TableIvr>())
                        {
                            if (ivr.IvrTree != null && ivr.IvrTree.IvrNodesConfig != null)
                                SearchAcdInIvrNodes(ivr.IvrTree.IvrNodesConfig, workflows, ivr.Name);
                            else if (ivr.IvrTreeTemp != null && ivr.IvrTreeTemp.IvrNodesConfig != null)
                                SearchAcdInIvrNodes(ivr.IvrTreeTemp.IvrNodesConfig, workflows, ivr.Name);
                        }

                        // Reached only if no node referenced any workflow, since
                        // SearchAcdInIvrNodes throws at the first match.
                        Db.DeleteByIds<WorkFlow>(IdList);
                    }
                    else
                    {
                        var errorMessage = "Can't delete workflow/s no workflow with such id/s";
                        log.Warn(errorMessage);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(errorMessage));
                    }
                }
                else
                {
                    var errorMessage = "Can't delete workflow/s cause no id had passed";
                    log.Warn(errorMessage);
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(errorMessage));
                }
            }
            catch (Exception exception)
            {
                // Every error, including the specific 400s above, is replaced by this generic
                // message with the cause nested.
                var errorMessage = "error while trying delete workflow/s";
                log.WarnException(errorMessage, exception);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(errorMessage, exception));
            }
        }

        /// <summary>
        /// Throws a 400 at the first node whose RgsWorkflowDbName setting names one of the
        /// workflows to delete, ignoring case. For example, a node value of 'support' blocks
        /// deleting workflow 'Support'. Null nodes, null configs and empty values are skipped.
        /// </summary>
        private void SearchAcdInIvrNodes(List<IvrNodeConfig> ivrNodeConfigList, List<WorkFlow> workflowsToDelete, string ivrName)
        {
            foreach (var ivrNodeConfig in ivrNodeConfigList)
            {
                Common.IvrConfig.ConfigValueObject configValueObject;
                if (ivrNodeConfig != null &&
                        ivrNodeConfig.Config != null &&
                        ivrNodeConfig.Config.TryGetValue("RgsWorkflowDbName", out configValueObject) &&
                        !string.IsNullOrEmpty(configValueObject.StringVal) &&
                        workflowsToDelete.Exists(q => q.Name.ToLower() == configValueObject.StringVal.ToLower()))
                {
                    var errorMessage = string.Format("Can't delete workflow '{0}' because it used in Ivr '{1}', in node '{2}'",
                       configValueObject.StringVal, ivrName, ivrNodeConfig.Name);
                    log.Error(errorMessage);
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(errorMessage));
                }
            }
        }

        /// <summary>
        /// Checks only the prompt groups whose IsEnabled is set, all against the workflow's
        /// Language. A disabled group's names go unchecked.
        /// </summary>
        private void ValidatePrompts(System.Data.IDbConnection conn, WorkFlow workflow)
        {
            if (workflow.WorkFlowData.WelcomePrompt.IsEnabled)
            {
                CheckIfPromptsExistInDb(workflow.WorkFlowData.Language, conn, workflow.WorkFlowData.WelcomePrompt.PromptNames,
                    "WelcomePrompt");
            }

            if (workflow.WorkFlowData.HolidaysPrompt.IsEnabled)
            {
                CheckIfPromptsExistInDb(workflow.WorkFlowData.Language, conn, workflow.WorkFlowData.HolidaysPrompt.PromptNames,
                    "HolidaysPrompt");
            }

            if (workflow.WorkFlowData.BuisnessHoursPrompt.IsEnabled)
            {
                CheckIfPromptsExistInDb(workflow.WorkFlowData.Language, conn, workflow.WorkFlowData.BuisnessHoursPrompt.PromptNames,
                    "BuisnessHoursPrompt");
            }
        }

        /// <summary>
        /// Runs one query per prompt name and matches language and name ignoring case through
        /// COLLATE NOCASE. An empty list passes. A miss throws a plain ArgumentException, which the
        /// callers turn into HTTP errors.
        /// </summary>
        private void CheckIfPromptsExistInDb(string language, System.Data.IDbConnection conn, List<string> prompts, string propertyName)
        {
            foreach (var prompt in prompts)
            {
                var query = conn.Select<TablePrompt>("Language = {0} COLLATE NOCASE AND Name = {1} COLLATE NOCASE", language, prompt);
                if ((query.FirstOrDefault() == null))
                {
                    string errorMessage =
                        string.Format(
                            "Error: Prompt '{0}', Language '{1}', Used in property '{2}' doesn't exist in DB",
                            prompt, language, propertyName);
                    log.Warn(errorMessage);
                    throw new ArgumentException(errorMessage);
                }
            }
        }

        /// <summary>
        /// Compares the workflow's Language with the languages installed according to
        /// LanguagesHelper, ignoring case, and throws a 400 when none matches.
        /// </summary>
        private void CheckLanguageValidator(WorkFlow workflow)
        {
            LanguagesHelper languagesHelper = new LanguagesHelper();
            var languages = languagesHelper.GetInstalledLanguages();
            bool languageFound = false;
            foreach (var language in languages.Languages)
            {
                if (language.Equals(workflow.WorkFlowData.Language, StringComparison.OrdinalIgnoreCase))
                {
                    languageFound = true;
                    break;
                }
            }

            if (languageFound == false)
            {
                log.Error("Not valid language");
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Not valid language"));
            }
        }
    }
}

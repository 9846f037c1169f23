/*
 * Provides REST handlers for queue records. Reads select by id list, by page, by id or by name.
 * Create and update check each queue's timeout and overflow targets through
 * CheckOtherQueueIdExists before writing. Delete refuses any queue still referenced by a workflow
 * or by another queue's overflow or timeout setting, removes its Group2Queue links, then deletes
 * the rows. Each write runs in one transaction that is committed only after every item succeeds;
 * any exception rolls it back and is rethrown as an HttpError with status BadRequest wrapping the
 * cause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ServiceStack.Common.Web;
using System.Net;
using NLog;
using Ivr.ServiceModel;
using ServiceStack.OrmLite;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using System.Data;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceInterface
{
    /// <summary>
    /// Db is the connection supplied by ServiceStack's Service base class, and every handler runs
    /// its queries and transactions on it.
    /// </summary>
    class QueuesService : Service
    {
        /// <summary>
        /// Chooses queues in priority order: explicit ids win, then a page if both Start and Count
        /// are set, otherwise every row. Any database error is logged and rethrown as BadRequest.
        /// </summary>
        public GetAllQueuesResponse Get(GetAllQueues request)
        {
            GetAllQueuesResponse response = new GetAllQueuesResponse();
            try
            {
                if (request.IdList != null && request.IdList.Count > 0)
                {
                    // Ids with no matching row are simply absent from the result, so no NotFound
                    // is raised here.
                    List<Queue> qList = Db.GetByIds<Queue>(request.IdList);
                    response.Queues.AddRange(qList);
                }
                else
                {
                    if (request.Start != null)
                    {
                        if (request.Count != null)
                        {
                            // Uses LIMIT offset,count syntax: Start=20 and Count=10 skip 20 rows
                            // and return the next 10. Start without Count falls through to the
                            // full select below.
                            List<Queue> qList = Db.Select<Queue>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
                            response.Queues.AddRange(qList);
                            return response;
                        }
                    }
                    List<Queue> allQueuesList = Db.Select<Queue>();
                    response.Queues.AddRange(allQueuesList);
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetAllQueues", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllQueues", ex));
            }
            return response;
        }

        public GetQueueResponse Get(GetQueueById request)
        {
            GetQueueResponse response = new GetQueueResponse();
            try
            {
                Queue queue = Db.IdOrDefault<Queue>(request.Id);
                if (queue == null)
                {
                    log.Error("Queue does not exist");
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Queue does not exist"));
                }
                response.Queue = queue;
            }
            catch (HttpError)
            {
                // Rethrowing here keeps the NotFound status; without this catch the general
                // handler below would report it as BadRequest.
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetQueueById", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetQueueById", ex));
            }
            return response;
        }

        public GetQueueResponse Get(GetQueueByName request)
        {
            GetQueueResponse response = new GetQueueResponse();
            try
            {
                // Returns the first queue whose Name equals the requested one; if several share a
                // name, the database decides which one comes back.
                Queue queue = Db.FirstOrDefault<Queue>(g => g.Name == request.Name);
                if (queue == null)
                {
                    log.Error("Queue does not exist");
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Queue does not exist"));
                }
                response.Queue = queue;
            }
            catch (HttpError)
            {
                // As in GetQueueById, this lets the NotFound through unchanged.
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetQueueByName", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetQueueByName", ex));
            }
            return response;
        }

        /// <summary>
        /// Inserts every queue in one transaction and returns their new ids in request order. Any
        /// failure, including a NotFound from the target check, rolls everything back and is
        /// reported as BadRequest with the original exception inside.
        /// </summary>
        public CreateResponse Post(CreateQueues request)
        {
            CreateResponse response = new CreateResponse();
            List<long> newIds = new List<long>(request.Queues.Count);
            using (IDbTransaction dbTran = Db.BeginTransaction())
            {
                try
                {
                    long id;
                    foreach (Queue q in request.Queues)
                    {
                        // Runs before the insert so an invalid target stops the batch before this
                        // row is written.
                        CheckOtherQueueIdExists(q);

                        this.Db.Insert(q);

                        // Read right after each insert on the same connection, so each id belongs
                        // to the row just written.
                        id = this.Db.GetLastInsertId();
                        newIds.Add(id);
                        
                    }
                    dbTran.Commit();
                }
                catch (Exception insertEx)    // any access error or something illegal, or whatever
                {
                    // If the rollback itself fails, that error is wrapped and thrown instead, and
                    // the insert error is not logged.
                    try
                    {
                        dbTran.Rollback();
                    }
                    catch (Exception exTran)
                    {
                        log.ErrorException("An exception of type " + exTran.GetType() + " was encountered while attempting to roll back the transaction.", exTran);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert Queue/s failed", exTran));
                    }
                    /*
                     * If a problem occurs don't write any record
                     */
                    log.ErrorException("An exception of type " + insertEx.GetType() + " was encountered while inserting the data.", insertEx);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert Queue/s failed", insertEx));
                }
                // Reached only after a commit, since every failure path above throws.
                response.IdList = newIds;
                return response;
            }
        }

        /// <summary>
        /// Updates existing queues only. The ids are looked up first, and the whole request is
        /// rejected unless the count found equals the count sent: three queues sent but two found
        /// fails before any update.
        /// </summary>
        public void Put(ModifyQueues request)
        {
            using (IDbTransaction dbTran = Db.BeginTransaction())
            {
                try
                {
                    /*
                     * update record
                     */
                    List<Queue> qList = Db.GetByIds<Queue>(request.Queues.Select(g => g.Id));
                    if (qList == null || qList.Count != request.Queues.Count)
                    {
                        log.Error("PUT only supports modifying existing data. Use POST to insert new data");
                        // This exception is caught below, so the client receives a BadRequest with
                        // the message Update Queue/s failed.
                        throw new NotSupportedException("PUT only supports modifying existing data. Use POST to insert new data");
                    }
                    foreach (Queue q in request.Queues)
                    {
                        CheckOtherQueueIdExists(q);

                        // Update matches the stored row by the queue's primary key and replaces
                        // its fields with those of the sent object.
                        this.Db.Update<Queue>(q);
                    }
                    dbTran.Commit();
                }
                catch (Exception updateEx)  // any access error or something illegal, or whatever
                {
                    try
                    {
                        dbTran.Rollback();
                    }
                    catch (Exception exTran)
                    {
                        log.ErrorException("An exception of type " + exTran.GetType() + " was encountered while attempting to roll back the transaction.", exTran);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update Queue/s failed", exTran));
                    }
                    /*
                     * If a problem occurs don't write any record
                     */
                    log.ErrorException("An exception of type " + updateEx.GetType() + " was encountered while updating the data.", updateEx);
                    log.Error("Neither record was written to database.");

                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update Queue/s failed", updateEx));
                }
            }
        }

        /// <summary>
        /// Both delete routes, with the id list in the body or in the URL, share DoDelete.
        /// </summary>
        public void Delete(DeleteQueuesViaBody request)
        {
            DoDelete(request.IdList);
        }

        public void Delete(DeleteQueuesViaUrl request)
        {
            DoDelete(request.IdList);
        }

        /// <summary>
        /// Deletes the given queues in one transaction after confirming that nothing still points
        /// at them. A null or empty list skips straight to the BadRequest at the end, while success
        /// returns from inside the transaction block.
        /// </summary>
        private void DoDelete(List<long> IdList)
        {
            if (IdList != null && IdList.Count > 0)
            {
                using (IDbTransaction dbTran = Db.BeginTransaction())
                {
                    try
                    {
                        /*
                         * check if this queue used by workflows
                         */
                        List<WorkFlow> workflowList = Db.Select<WorkFlow>();
                        // Workflows are loaded once for all ids. Because any hit throws at once,
                        // errorList is still empty whenever the loop reaches the next id.
                        List<string> errorList = new List<string>();
                        foreach (long queueId in IdList)
                        {
                            foreach (WorkFlow w in workflowList)
                            {
                                if (w.WorkFlowData.QueueId == queueId)
                                {
                                    errorList.Add(w.Name);
                                }
                            }
                            if (errorList.Count > 0)
                            {
                                // The message lists the blocking flow names after a line break,
                                // comma separated: flows A and B give A,B.
                                StringBuilder SB = new StringBuilder(string.Format("Can not delete Queue with Id '{0}', because it used by the following ACD flows:", queueId));
                                SB.Append(Environment.NewLine);
                                int counter = 0;
                                foreach (string s in errorList)
                                {
                                    if (counter == 0)
                                        SB.Append(s);
                                    else
                                    {
                                        SB.Append(",");
                                        SB.Append(s);
                                    }
                                    counter++;
                                }
                                log.Error(SB.ToString());
                                // Thrown inside the try, so it is caught below, rolled back and
                                // rethrown as BadRequest Transaction failed, wrapping this
                                // message.
                                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(SB.ToString()));
                            }

                            // Reloaded for each id. A reference from any queue blocks the delete,
                            // including one in the same delete batch or the queue itself.
                            List<Queue> queueList = Db.Select<Queue>();
                            foreach (Queue queue in queueList)
                            {
                                if (queue.QueueData.OverflowQueueId.Equals(queueId) || queue.QueueData.TimeOutQueueId.Equals(queueId))
                                {
                                    log.Error("Cant delete queue cause it used by other queue/s");
                                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Cant delete queue cause it used by other queue/s"));
                                }
                            }

                            // Link rows are removed for each id before the queue rows. Because
                            // they share the transaction, they are restored if a later id fails.
                            Db.Delete<Group2Queue>(x => x.Where(q => q.QueueId == queueId));    // delete every group link to this queue
                        }
                        Db.DeleteByIds<Queue>(IdList);
                        dbTran.Commit();
                        // This return skips the no-ids error that follows the using block.
                        return;
                    }
                    catch (Exception delEx)
                    {
                        try
                        {
                            dbTran.Rollback();
                        }
                        catch (Exception exTran)
                        {
                            log.ErrorException("An exception of type " + exTran.GetType() + " was encountered while attempting to roll back the transaction.", exTran);
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", exTran));
                        }
                        /*
                         * If a problem occurs don't write any record
                         */
                        log.ErrorException("An exception of type " + delEx.GetType() + " was encountered while deleting the data.", delEx);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", delEx));
                    }
                }
            }
            log.Error("Can't delete queue/s cause no id had passed");
            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Can't delete queue/s cause no id had passed"));

        }

        /// <summary>
        /// Confirms that an enabled timeout or overflow whose action is OtherQueue points at an
        /// existing queue, and throws NotFound otherwise. It reads through the same Db connection
        /// as the caller's transaction, so a queue inserted earlier in the same batch can satisfy
        /// it.
        /// </summary>
        private void CheckOtherQueueIdExists(Queue queue)
        {
            // The timeout target is checked only when the timeout is enabled and its action is
            // OtherQueue. Otherwise the stored TimeOutQueueId is not validated.
            if (queue.QueueData.IsEnabledTimeOutPeriod)
            {
                if (queue.QueueData.TimeOutPeriodAction.Equals(EAction.OtherQueue))
                {
                    Queue tempQueue = Db.IdOrDefault<Queue>(queue.QueueData.TimeOutQueueId);
                    if (tempQueue == null)
                    {
                        log.Error("Queue does not exist");
                        throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Queue does not exist"));
                    }
                }
            }
            // Overflow follows the same rule as timeout: OverflowQueueId is checked only when
            // overflow is enabled with the OtherQueue action.
            if (queue.QueueData.IsEnabledOverFlow)
            {
                if (queue.QueueData.OverFlowAction.Equals(EAction.OtherQueue))
                {
                    Queue tempQueue = Db.IdOrDefault<Queue>(queue.QueueData.OverflowQueueId);
                    if (tempQueue == null)
                    {
                        log.Error("Queue does not exist");
                        throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Queue does not exist"));
                    }
                }
            }

        }

        /// <summary>
        /// Static NLog logger named after this class and shared by every instance.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();
    }
}

/*
 * Exposes HTTP endpoints over the Group2Queue link table, which ties groups to queues with a
 * per-link priority. Read handlers either query the link table directly for bare id lists, or go
 * through it to return a group with its queues or a queue with its groups and priorities. Write
 * handlers add links, replace all links of a queue, remove chosen links or clear the table. All of
 * them except the clear run inside one database transaction that is rolled back on any error.
 * Failures are logged through the shared class logger and surfaced as HttpError, with NotFound
 * used only when a looked-up group or queue is missing.
 */
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using NLog;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface;
using System;
using System.Data;
using System.Net;

namespace Ivr.ServiceInterface
{
    public class Groups2QueuesService : Service
    {
        /// <summary>
        /// Static, so one logger named after this class is shared by every instance of the service.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();

        public GetAllGroup2QueueResponse Get(GetAllGroup2Queue request)
        {
            var response = new GetAllGroup2QueueResponse();
            try
            {
                // Returns every link row with no filter; an empty table gives an empty list and
                // the call still succeeds.
                var groups2queues = Db.Select<Group2Queue>();
                response.Groups2Queues.AddRange(groups2queues);
            }
            catch (Exception ex)
            {
                // Any database failure becomes 400 Bad Request, with the original exception kept
                // as the inner exception so the cause is not lost.
                log.WarnException("error in GetAllGroup2Queue", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllGroup2Queue", ex));
            }

            return response;
        }

        public GetQueuesOfGroupResponse Get(GetQueuesOfGroup request)
        {
            var response = new GetQueuesOfGroupResponse();
            try
            {
                // The group is loaded first so that an unknown id yields 404 rather than a
                // response with no queues.
                var group = Db.GetByIdOrDefault<TableGroup>(request.GroupId);
                if (group == null)
                {
                    log.Error("Specified group doesn't exist");
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Specified group doesn't exist"));
                }
                // Collects the ids of all queues linked to the group from the link table, then
                // loads those queue rows by id in a single call.
                var queuesIds = Db.List<long>("select QueueId from Group2Queue WHERE GroupId={0}", request.GroupId);
                var queues = Db.GetByIds<Queue>(queuesIds);
                response.Group = group;
                response.Queues = queues;
            }
            catch (HttpError)
            {
                // Rethrows the 404 unchanged; without this clause the general handler below would
                // catch it and rewrap it as 400.
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetQueuesOfGroup", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetQueuesOfGroup", ex));
            }
            return response;
        }

        public GetGroupsOfQueueResponse Get(GetGroupsOfQueue request)
        {
            var response = new GetGroupsOfQueueResponse();
            try
            {
                var queue = Db.GetByIdOrDefault<Queue>(request.QueueId);
                if (queue == null)
                {
                    log.Error("Specified Queue doesn't exist");
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Specified queue doesn't exist"));
                }
                // Runs the shared Queries.GroupsWithPrioritiesOfQueue SQL with the queue id as its
                // only argument and maps the result rows onto GroupAndPriority.
                var groupsPriorities = Db.Select<GroupAndPriority>(Queries.GroupsWithPrioritiesOfQueue, request.QueueId);

                response.Queue = queue;
                response.GroupsPriorities = groupsPriorities;
            }
            catch (HttpError)
            {
                // Same pass-through as in GetQueuesOfGroup, keeping the 404 from being turned into
                // 400.
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetGroupsOfQueue", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetGroupsOfQueue", ex));
            }

            return response;
        }

        public GetIdsResponse Get(GetAllGroupsIdsOfQueue request)
        {
            var response = new GetIdsResponse();
            try
            {
                // Reads ids straight from the link table without checking that the queue exists,
                // so an unknown queue id yields an empty list, not 404.
                var ids = Db.List<long>("select GroupId from Group2Queue WHERE QueueId={0}", request.QueueId);
                response.Ids = ids;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetAllGroupsIdsOfQueue", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllGroupsIdsOfQueue", ex));
            }

            return response;
        }


        public void Post(AddGroupsToQueue request)
        {
            // All inserts share one transaction: either every requested link is added or none is.
            using (IDbTransaction dbTrans = Db.BeginTransaction())
            {
                try
                {

                    // Validation errors are thrown inside the try. They reach the catch below,
                    // trigger a rollback and leave as 400 "Transaction failed", with this error as
                    // the inner exception.
                    if (Db.IdOrDefault<Queue>(request.QueueId) == null)
                    {
                        log.Error("Queue doesn't exist");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Queue doesn't exist"));
                    }
                    var group2queueRows = new System.Collections.Generic.List<Group2Queue>(request.GroupsIdsAndPriorities.Count);
                    foreach (var groupIdAndPriority in request.GroupsIdsAndPriorities)
                    {
                        // Each group is checked before anything is written. For example, with
                        // groups 3, 5 and 9 where 5 is missing, the second item fails; rows are
                        // only collected in memory until InsertAll, so nothing has been inserted
                        // yet.
                        if (Db.IdOrDefault<TableGroup>(groupIdAndPriority.GroupId) == null)
                        {
                            log.Error("One or more groups doesn't exist");
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("One or more groups doesn't exist"));
                        }
                        var group2queueRow = new Group2Queue()
                        {
                            GroupId = groupIdAndPriority.GroupId,
                            QueueId = request.QueueId,
                            Priority = groupIdAndPriority.Priority,
                        };
                        group2queueRows.Add(group2queueRow);
                    }
                    // Rows are written in one batch, and only after every group has passed the
                    // existence check.
                    Db.InsertAll(group2queueRows);
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback has its own guard: if it throws, that failure is logged and
                    // reported instead, and the original error is not logged.
                    try
                    {
                        dbTrans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType() +
                                      " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() +
                                       " was encountered while inserting the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));
                }
            }

        }


        public void Put(UpdateQueue request)
        {
            using (IDbTransaction dbTrans = Db.BeginTransaction())
            {
                try
                {

                    if (Db.IdOrDefault<Queue>(request.QueueId) == null)
                    {
                        log.Error("Queue doesn't exist");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Queue doesn't exist"));
                    }
                    // Replaces the queue's whole set of links: every existing row for the queue is
                    // deleted, then each requested group is inserted with its priority. An empty
                    // GroupsIdsAndPriorities list therefore leaves the queue with no groups at
                    // all.
                    Db.Delete<Group2Queue>(ev => ev.Where(x => x.QueueId == request.QueueId));
                    foreach (var groupIdAndPriority in request.GroupsIdsAndPriorities)
                    {
                        // A missing group fails midway, after the delete and possibly some
                        // inserts. The rollback in the catch is what restores the queue's previous
                        // links.
                        if (Db.IdOrDefault<TableGroup>(groupIdAndPriority.GroupId) == null)
                        {
                            log.Error("Group doesn't exist");
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Group doesn't exist"));
                        }
                        var group2queueRow = new Group2Queue()
                        {
                            GroupId = groupIdAndPriority.GroupId,
                            QueueId = request.QueueId,
                            Priority = groupIdAndPriority.Priority,
                        };
                        // Unlike the add handler, rows are inserted one at a time as they are
                        // validated, so earlier inserts rely on the transaction to be undone.
                        Db.Insert(group2queueRow);
                    }
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        dbTrans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType() +
                                      " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() +
                                       " was encountered while updating the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));
                }
            }
        }



        public void Delete(DeleteGroupsFromQueue request)
        {
            using (IDbTransaction dbTrans = Db.BeginTransaction())
            {
                try
                {
                    // Removes only the exact group and queue pairs named. Nothing is checked for
                    // existence, so an id with no matching link deletes nothing and the call still
                    // commits.
                    foreach (var groupId in request.GroupsIds)
                    {
                        Db.Delete<Group2Queue>(ev => ev.Where(x => x.GroupId == groupId && x.QueueId == request.QueueId));
                    }
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        dbTrans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType() +
                                      " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() +
                                       " was encountered while deleting the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));
                }
            }
        }




        public GetIdsResponse Get(GetAllQueuesIdsOfGroup request)
        {
            var response = new GetIdsResponse();
            try
            {
                // Like GetAllGroupsIdsOfQueue but keyed on the group: no existence check, so an
                // unknown group id returns an empty list.
                var ids = Db.List<long>("select QueueId from Group2Queue WHERE GroupId={0}", request.GroupId);
                response.Ids = ids;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetAllQueuesIdsOfGroup", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllQueuesIdsOfGroup", ex));
            }

            return response;
        }


        public void Delete(DeleteAllGroups2Queues request)
        {
            try
            {
                // Clears every link row for all groups and queues at once, with no transaction and
                // no filter.
                Db.DeleteAll<Group2Queue>();
            }
            catch (Exception ex)
            {
                log.WarnException("error in DeleteAllGroups2Queues", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in DeleteAllGroups2Queues", ex));
            }
        }
    }
}

/*
 * Exposes HTTP endpoints for reading, creating, updating and deleting TableGroup rows. Reads fetch
 * by id list, by page, all rows, by id or by name, and a missing single group is reported as 404.
 * Creates, updates and deletes each run inside one database transaction that is rolled back on any
 * error and then reported as 400. Both delete routes lead into DoDelete, which removes a group's
 * Agent2Group and Group2Queue link rows before the group itself.
 */
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using NLog;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;

namespace Ivr.ServiceInterface
{
    public class GroupsService : Service
    {
        /// <summary>
        /// Static, so one logger named after this class serves every instance of the service.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();


        public GetAllGroupsResponse Get(GetAllGroups request)
        {
            var response = new GetAllGroupsResponse();
            try
            {
                // Picks one mode in order: a non-empty IdList wins, then paging when both Start
                // and Count are given, else all rows. A Start without Count therefore falls
                // through to returning everything.
                if (request.IdList != null && request.IdList.Count > 0)
                {
                    var groups = Db.GetByIds<TableGroup>(request.IdList);
                    response.Groups.AddRange(groups);
                }
                else if (request.Start.HasValue && request.Count.HasValue)
                {
                    // Appends a LIMIT offset,count clause; for example, Start=20 and Count=10
                    // return at most ten groups, beginning with the twenty-first row of the
                    // result.
                    var groups = Db.Select<TableGroup>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
                    response.Groups.AddRange(groups);
                }
                else
                {
                    var groups = Db.Select<TableGroup>();
                    response.Groups.AddRange(groups);
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetAllGroups", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllGroups", ex));
            }
            return response;
        }


        public GetGroupResponse Get(GetGroupById request)
        {
            var response = new GetGroupResponse();
            // Declared outside the try so the loaded row is still in scope for the assignment
            // after the handlers.
            TableGroup group;
            try
            {
                group = Db.IdOrDefault<TableGroup>(request.Id);
                if (group == null)
                {
                    log.Error("Group doesn't exist");
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Group does not exist"));
                }

            }
            catch (HttpError)
            {
                // Lets the 404 through unchanged instead of having the general handler rewrap it
                // as 400.
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetGroupById", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetGroupById", ex));
            }
            response.Group = group;
            return response;

        }


        public GetGroupResponse Get(GetGroupByName request)
        {
            var response = new GetGroupResponse();
            TableGroup group;
            try
            {
                // If several groups share the name, only the first row the query yields is
                // returned.
                group = Db.FirstOrDefault<TableGroup>(g => g.Name == request.Name);

                if (group == null)
                {
                    log.Error("Group doesn't exist");
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Group does not exist"));
                }
            }
            catch (HttpError)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetGroupByName", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetGroupByName", ex));
            }
            response.Group = group;
            return response;
        }


        public CreateResponse Post(CreateGroups request)
        {
            var response = new CreateResponse();
            // Ids are collected in request order, so IdList[i] is the id assigned to
            // request.Groups[i].
            var groupsIds = new List<long>(request.Groups.Count);
            using (IDbTransaction dbTrans = Db.BeginTransaction())
            {
                try
                {
                    // Each insert is followed at once by GetLastInsertId, which reads the id
                    // produced by the latest insert on this connection. The two calls must stay
                    // paired inside the loop for the ids to match their groups.
                    foreach (TableGroup group in request.Groups)
                    {
                        //add new record
                        Db.Insert(group);
                        //get back id
                        var groupId = Db.GetLastInsertId();
                        groupsIds.Add(groupId);
                    }

                    //commit transaction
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
                        // If the rollback itself fails, that error replaces the original one in
                        // both the log and the response.
                        throw new HttpError(HttpStatusCode.BadRequest,
                                            new ArgumentException("Insert group/s failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() +
                                       " was encountered while inserting the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest,
                                        new ArgumentException("Insert group/s failed", ex));
                }
            }

            // Reached only after a commit, because any failure has already thrown, so callers
            // never receive a partial id list.
            response.IdList = groupsIds;
            return response;

        }






        public void Put(ModifyGroups request)
        {
            using (IDbTransaction dbTrans = Db.BeginTransaction())
            {
                try
                {
                    //make sure all exists
                    var groupsCount = Db.GetByIds<TableGroup>(request.Groups.Select(g => g.Id)).Count;
                    // Compares how many of the given ids exist with how many groups were sent. For
                    // example, three groups of which two exist gives 2 != 3, and the whole update
                    // is refused before anything is written.
                    if (groupsCount != request.Groups.Count)
                    {
                        // Thrown inside the try, so it is caught below, rolled back and reported
                        // as 400 "Update group/s failed" with this exception inside.
                        throw new NotSupportedException("PUT only supports modifying existing data. Use POST to insert new data");
                    }

                    //Update
                    Db.UpdateAll(request.Groups);


                    //commit transaction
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
                        throw new HttpError(HttpStatusCode.BadRequest,
                                            new ArgumentException("Update group/s failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() +
                                       " was encountered while updating the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest,
                                        new ArgumentException("Update group/s failed", ex));
                }
            }

        }



        /// <summary>
        /// Both delete request types pass their IdList to DoDelete, so their behaviour is
        /// identical.
        /// </summary>
        public void Delete(DeleteGroupsViaBody request)
        {
            DoDelete(request.IdList);
        }


        public void Delete(DeleteGroupsViaUrl request)
        {
            DoDelete(request.IdList);
        }




        private void DoDelete(List<long> IdList)
        {
            // A null or empty list is refused with 400 before any transaction is opened.
            if (IdList != null && IdList.Count > 0)
            {
                using (IDbTransaction dbTrans = Db.BeginTransaction())
                {
                    try
                    {
                        // Link rows in Agent2Group and Group2Queue are removed before the groups,
                        // so no link row is left pointing at a deleted group.
                        foreach (var groupId in IdList)
                        {
                            Db.Delete<Agent2Group>(ev => ev.Where(x => x.GroupId == groupId));
                            Db.Delete<Group2Queue>(ev => ev.Where(x => x.GroupId == groupId));
                        }
                        // The group rows go last, in one call for the whole list; ids with no
                        // matching row simply delete nothing.
                        Db.DeleteByIds<TableGroup>(IdList);

                        dbTrans.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // A failure anywhere in the loop or the final delete undoes every
                            // earlier link removal, so no group loses its links without also being
                            // deleted.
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
            else
            {
                log.Error("Can't delete group/s cause no id had passed");
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Can't delete group/s cause no id had passed"));
            }
        }
    }
}

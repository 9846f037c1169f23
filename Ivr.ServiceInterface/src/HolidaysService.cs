/*
 * Exposes create, read, update and delete operations on Holiday rows through ServiceStack request
 * objects, reading and writing through the service's OrmLite Db connection. Reads fetch by an id
 * list, page with a LIMIT clause, or return the whole table. Writes run inside a transaction that
 * is committed only after every row succeeds and rolled back otherwise. Failures reach the client
 * as an HttpError, mostly 400 Bad Request, while lookups by id or name return 404 when no row
 * matches. Both delete operations go through DoDelete, which refuses to remove a holiday that a
 * WorkFlow still references.
 */
using System;
using System.Collections.Generic;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface;
using System.Linq;
using System.Net;
using NLog;

namespace Ivr.ServiceInterface
{
    public class HolidaysService : Service 
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
    
        //service methods
         public GetAllHolidaysResponse Get(GetAllHolidays request)
        {
            GetAllHolidaysResponse response = new GetAllHolidaysResponse();
            try
            {

                // An id list takes priority over paging: when it has entries, Start and Count are
                // ignored. Ids with no row are simply absent from the result, so the response can
                // hold fewer holidays than ids sent.
                if (request.IdList != null && request.IdList.Count > 0)
                {
                    List<Holiday> tmp = Db.GetByIds<Holiday>(request.IdList);
                    response.Holidays.AddRange(tmp);
                }
                else
                {
                    //paging support 
                    if (request.Start != null && request.Count != null)
                    {
                        // Start is the row offset and Count the row limit in the LIMIT
                        // offset,count clause; for example Start=20, Count=10 returns rows 21
                        // through 30. Paging applies only when both are set; one without the other
                        // falls through to a full table read.
                        List<Holiday> holidayOperations = Db.Select<Holiday>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
                        response.Holidays.AddRange(holidayOperations);
                    }
                    else
                    {
                        List<Holiday> holidayOperations = Db.Select<Holiday>();
                        response.Holidays.AddRange(holidayOperations);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including database errors, is logged as a warning and reported to
                // the client as 400, with the original exception kept as the inner exception.
                log.WarnException("error in GetAllHolidays", ex);
                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("error in GetAllHolidays", ex));
            }

            return response;
        }

        public GetHolidayResponse Get(GetHolidayById request)
        {
            GetHolidayResponse response = new GetHolidayResponse();

            try
            {
                Holiday holiday = Db.IdOrDefault<Holiday>(request.Id);
                // A missing row is reported as 404 rather than as an empty response.
                if (holiday == null)
                {
                    log.Error("Holiday doesn't exist");
                    throw new HttpError(System.Net.HttpStatusCode.NotFound, new ArgumentException("Holiday does not exist"));
                }

                response.Holiday = holiday;
            }
            catch (HttpError)
            {
                // Rethrows the 404 unchanged; without this clause the general catch below would
                // turn it into a 400.
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetHolidayById", ex);
                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("error in GetHolidayById", ex));
            }

            return response;
        }

        public GetHolidayResponse Get(GetHolidayByName request)
        {
            GetHolidayResponse response = new GetHolidayResponse();

            try
            {
                // If several holidays share the name, only the first row the query yields is
                // returned.
                Holiday holiday = Db.FirstOrDefault<Holiday>(g => g.Name == request.Name);
                if (holiday == null)
                {
                    log.Error("Holiday doesn't exist");
                    throw new HttpError(System.Net.HttpStatusCode.NotFound, new ArgumentException("Holiday does not exist"));
                }

                response.Holiday = holiday;
            }
            catch (HttpError)
            {
                // Keeps the 404 from being rewrapped as a 400 by the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetHolidayByName", ex);
                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("error in GetHolidayByName", ex));
            }

            return response;
        }

        public CreateResponse Post(CreateHolidays request)
        {
            CreateResponse response = new CreateResponse();

            // Ids are collected in request order, so IdList[i] is the new key of the i-th holiday
            // sent. A null Holidays list throws here, before the transaction opens and outside the
            // catch.
            List<Int64> IdList = new List<Int64>(request.Holidays.Count);
            using (var trans = Db.BeginTransaction())
            {
                try
                {
                    Int64 id;
                    foreach (var holiday in request.Holidays)
                    {
                        Db.Insert<Holiday>(holiday);
                        // Read right after each insert on the same connection, so it yields the
                        // key of the row just written.
                        id = Db.GetLastInsertId();
                        IdList.Add(id);
                    }
                    // Commit happens only after every insert succeeds; an empty Holidays list
                    // commits nothing and returns an empty IdList.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Rollback discards all inserts of this request, so the caller never sees
                        // a partial batch.
                        trans.Rollback();
                    }
                    catch (Exception exRollback)
                    { 
                        log.ErrorException("An exception of type " + exRollback.GetType() + " was encountered while attempting to roll back the transaction.", exRollback);
                        // If the rollback itself fails, this error is thrown instead, and the
                        // original insert failure is never logged.
                        throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Insert Holiday/s failed", exRollback));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() + " was encountered while inserting the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Insert Holiday/s failed", ex));
                }

                response.IdList = IdList;
                return response;
            }
        }

        public void Put(ModifyHolidays request)
        {
            using (var trans = Db.BeginTransaction())
            {
                try
                {

                    // Loads the stored rows for all ids in the request to confirm that each one
                    // already exists before anything is changed.
                    var existingHolidays = Db.GetByIds<Holiday>(request.Holidays.Select(p => p.Id));

                    //if no records or the number of records found is not the same as the number being modified
                    if (existingHolidays == null || existingHolidays.Count != request.Holidays.Count)
                    {
                        // Example: three holidays sent but only two ids found gives 2 != 3, so the
                        // whole request is refused; a request naming the same existing id twice
                        // also finds one row against a count of two. The exception is caught
                        // below, rolled back and returned as 400.
                        throw new NotSupportedException("PUT only supports modifying existing data. Use POST to insert new data");
                    }


                    // Writes every holiday in one call, and the commit follows only if that call
                    // completes.
                    Db.UpdateAll<Holiday>(request.Holidays);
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
                        throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Update Holiday/s failed", exRollback));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() + " was encountered while updating the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Update Holiday/s failed", ex));
                }
            }
        }

        public void Delete(DeleteHolidaysViaBody request)
        {
            DoDelete(request.IdList);
        }

        public void Delete(DeleteHolidaysViaUrl request)
        {
            DoDelete(request.IdList);
        }

        /// <summary>
        /// Shared by both delete operations, so ids from the body and from the URL get the same
        /// checks. A null or empty list is refused with 400 before any transaction opens.
        /// </summary>
        private void DoDelete(List<Int64> IdList)
        {
            if (IdList != null && IdList.Count > 0)
            {
                using (var trans = Db.BeginTransaction())
                {
                    try
                    {
                        //check if we can delete from table work flow
                        bool usedByWorkflow = false;
                        foreach (var item in IdList)
                        {
                            // The workflow table is read again for every id; a match on
                            // WorkFlowData.HolidayId stops the scan for that id.
                            foreach (var workflow in Db.Select<WorkFlow>())
                            {
                                if (workflow.WorkFlowData.HolidayId == item)
                                {
                                    usedByWorkflow = true;
                                    break;
                                }
                            }
                            if (usedByWorkflow)
                            {
                                // throw exception
                                log.Error("Cant delete Holidays cause it used by one or more workflows, delete from workflow first");
                                // This HttpError is raised inside the try, so the catch below
                                // rolls back and rewraps it as a 400 'Transaction failed', with
                                // this message kept as the inner exception.
                                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Cant delete Holidays cause it used by one or more workflows, delete from workflow first"));
                            }
                        }

                        // Reached only when no id is referenced by any workflow, so the delete is
                        // all or nothing for the list.
                        Db.DeleteByIds<Holiday>(IdList);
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
                log.Error("Can't delete holiday/s cause no id had passed");
                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("Can't delete holiday/s cause no id had passed"));
            }
        }

    }
}

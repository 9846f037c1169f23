/*
 * Serves REST reads and writes of SipInterface rows through OrmLite on the service's Db
 * connection. After each successful create, modify or delete it raises the static
 * SipInterfaceDbChanged event so subscribers can act on the changed data. Reads pick one of three
 * queries depending on which request fields are set, and lookups by id or name answer 404 when
 * nothing matches. Query and write failures are logged and rethrown as HTTP 400 with the original
 * exception as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using NLog;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;

namespace Ivr.ServiceInterface
{
    /// <summary>
    /// Stores SIP interfaces. Every write runs in one transaction, and listeners are notified
    /// only after the commit.
    /// </summary>
    public class SipInterfacesService : ServiceStack.ServiceInterface.Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so a subscriber attaches once and receives changes made through every instance
        /// of this service.
        /// </summary>
        public static event EventHandler<SipInterfaceDbChangeEventArgs> SipInterfaceDbChanged;

        public GetAllSipInterfacesResponse Get(GetAllSipInterfaces request)
        {
            var response = new GetAllSipInterfacesResponse();
            try
            {
                // A non-empty IdList wins over paging, and paging needs both Start and Count. For
                // example, Start=20 and Count=10 give "LIMIT 20,10": skip 20 rows and return the
                // next 10. Otherwise every row is returned.
                if (request.IdList != null && request.IdList.Count > 0)
                    response.SipInterfaces.AddRange(Db.GetByIds<SipInterface>(request.IdList));
                else if (request.Start.HasValue && request.Count.HasValue)
                    response.SipInterfaces.AddRange(Db.Select<SipInterface>("LIMIT {0},{1}", request.Start.Value, request.Count.Value));
                else
                    response.SipInterfaces.AddRange(Db.Select<SipInterface>());
            }
            catch (Exception e)
            {
                log.WarnException("error in GetAllSipInterfaces", e);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllSipInterfaces", e));
            }
            return response;
        }

        public GetSipInterfaceResponse Get(GetSipInterfaceById request)
        {
            // IdOrDefault yields null when no row has this id, and that case becomes a 404 rather
            // than a 400.
            var sipInterface = Db.IdOrDefault<SipInterface>(request.Id);
            if (sipInterface == null)
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("SipInterface does not exist"));
            return new GetSipInterfaceResponse { SipInterface = sipInterface };
        }

        public GetSipInterfaceResponse Get(GetSipInterfaceByName request)
        {
            // Both sides are lowered before comparing, so "Main" matches "main". If several rows
            // match, the first one is returned.
            var sipInterface = Db.FirstOrDefault<SipInterface>(p => p.Name.ToLower() == request.Name.ToLower());
            if (sipInterface == null)
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("SipInterface does not exist"));
            return new GetSipInterfaceResponse { SipInterface = sipInterface };
        }

        public CreateResponse Post(CreateSipInterfaces request)
        {
            var idList = new List<long>(request.SipInterfaces.Count);
            using (var trans = Db.BeginTransaction())
            {
                try
                {
                    foreach (var sipInterface in request.SipInterfaces)
                    {
                        // Each insert runs on the transaction's connection, so a later failure
                        // also undoes the earlier rows.
                        trans.Connection.Insert(sipInterface);
                        // The generated id is written back into the request object, so the event's
                        // DataObjects carry the new ids as well.
                        sipInterface.Id = trans.Connection.GetLastInsertId();
                        idList.Add(sipInterface.Id);
                    }
                    // Commit comes only after every row is inserted. If the third of five inserts
                    // fails, the rollback removes the first two and no ids are returned.
                    trans.Commit();
                }
                catch (Exception e)
                {
                    trans.Rollback();
                    log.ErrorException("Insert SipInterface/s failed", e);
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert SipInterface/s failed", e));
                }
            }
            // Raised only after the using block has committed and disposed the transaction. A
            // failed insert throws before this line is reached.
            RaiseSipInterfaceDbChanged(new SipInterfaceDbChangeEventArgs { ChangeType = EChangeType.Post, SipInterfaces = { DataObjects = request.SipInterfaces } });
            return new CreateResponse { IdList = idList };
        }

        public void Put(ModifySipInterfaces request)
        {
            using (var trans = Db.BeginTransaction())
            {
                try
                {
                    // Fetches the stored rows for the requested ids to confirm that each one
                    // exists before any update runs.
                    var dbList = trans.Connection.GetByIds<SipInterface>(request.SipInterfaces.Select(s => s.Id));
                    // If any id has no row, fewer rows come back. For example, three objects with
                    // only two stored rows give 2 != 3, the whole update is refused and rolled
                    // back, and the caller gets a 400.
                    if (dbList.Count != request.SipInterfaces.Count)
                        throw new NotSupportedException(@"PUT only supports modifying existing data. Use POST to insert new data");
                    trans.Connection.UpdateAll(request.SipInterfaces);
                    trans.Commit();
                }
                catch (Exception e)
                {
                    trans.Rollback();
                    log.ErrorException("Update SipInterface/s failed", e);
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update SipInterface/s failed", e));
                }
            }
            RaiseSipInterfaceDbChanged(new SipInterfaceDbChangeEventArgs { ChangeType = EChangeType.Put, SipInterfaces = { DataObjects = request.SipInterfaces } });
        }

        public void Delete(DeleteSipInterfacesViaUrl request)
        {
            DoDelete(request.IdList);
        }

        public void Delete(DeleteSipInterfacesViaBody request)
        {
            DoDelete(request.IdList);
        }

        private void DoDelete(List<long> IdList)
        {
            // A null or empty list is rejected before the database is touched, so no event is
            // raised for it.
            if (IdList == null || IdList.Count == 0)
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Can't delete SipInterface/s cause no id had passed"));
            try
            {
                Db.DeleteByIds<SipInterface>(IdList);
            }
            catch (Exception e)
            {
                log.ErrorException("Delete SipInterface/s failed", e);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", e));
            }
            // Delete listeners receive only the ids, not the removed objects.
            RaiseSipInterfaceDbChanged(new SipInterfaceDbChangeEventArgs { ChangeType = EChangeType.Delete, SipInterfaces = { DeletetedIds = IdList } });
        }

        /// <summary>
        /// A failing listener is only logged; the rows are already committed.
        /// </summary>
        private void RaiseSipInterfaceDbChanged(SipInterfaceDbChangeEventArgs args)
        {
            try
            {
                // Copying to a local keeps the check and the call on the same delegate, even if a
                // handler unsubscribes in between.
                var eve = SipInterfaceDbChanged;
                if (eve != null)
                    eve(this, args);
            }
            catch (Exception e)
            {
                log.ErrorException("error in raising SipInterfaceDbChanged event", e);
            }
        }
    }
}

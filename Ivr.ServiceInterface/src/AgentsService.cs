/*
 * Exposes create, read, update, delete and search endpoints for Agent records, each handler
 * working through the service's OrmLite Db connection. Reads (by id list, by page, by id, by SIP
 * URI or by field search) turn a failure into an HttpError. Create, modify and delete each run
 * inside one transaction, so a failed batch is rolled back as a whole. Delete removes an agent's
 * Agent2Group link rows before the agents themselves. Error paths log through the shared static
 * NLog logger before throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.Common;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.Validation;
using System.Data;
using NLog;

namespace Ivr.ServiceInterface
{
    public class AgentsService : Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Picks one of three queries. A non-empty IdList wins over paging. Paging applies only
        /// when both Start and Count are given, so a request with only Start or only Count returns
        /// every agent.
        /// </summary>
        public GetAllAgentsResponse Get(GetAllAgents request)
        {
            var response = new GetAllAgentsResponse();

            try
            {
                if (request.IdList != null &&
                    request.IdList.Count > 0)
                {
                    var agents = Db.GetByIds<Agent>(request.IdList);
                    response.Agents.AddRange(agents);
                }
                else
                {
                    if (request.Start.HasValue &&
                        request.Count.HasValue)
                    {
                        // Start and Count fill the two LIMIT arguments in that order, so Start=20
                        // and Count=10 produce "LIMIT 20,10".
                        var agents = Db.Select<Agent>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
                        response.Agents.AddRange(agents);
                    }
                    else
                    {
                        var agents = Db.Select<Agent>();
                        response.Agents.AddRange(agents);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the chosen query becomes a 400, with the original exception kept
                // as the inner exception.
                log.WarnException("error in GetAllAgents", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllAgents", ex));
            }

            return response;
        }

        /// <summary>
        /// Returns the agent with the given Id, or a 404.
        /// </summary>
        public GetAgentResponse Get(GetAgentById request)
        {
            var response = new GetAgentResponse();
            Agent agent;

            try
            {
                agent = Db.IdOrDefault<Agent>(request.Id);
                if (null == agent)
                {
                    log.Error(string.Format("Agent doesn't exist"));
                    // This HttpError is thrown inside the try, so the catch below also receives it
                    // and rewraps it. The caller sees a 404 with the "error in GetAgentById"
                    // message whether the agent is missing or the query failed.
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Agent does not exist"));
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("error in GetAgentById"));
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetAgentById", ex));
            }
            // Assigned only after the try, so reaching this line means the agent was found.
            response.Agent = agent;
            return response;
        }

        public GetAgentResponse Get(GetAgentBySipUri request)
        {
            var response = new GetAgentResponse();
            Agent agent;

            try
            {
                // Both sides are lower-cased so the URI match ignores case. If several agents
                // share a URI, the first matching row is returned.
                agent = Db.FirstOrDefault<Agent>(a => a.SipUri.ToLower() == request.SipUri.ToLower());
                if (null == agent)
                {
                    log.Error(string.Format("Agent doesn't exist"));
                    // As in the lookup by id, this 404 is caught below and rewrapped with the
                    // "error in GetAgentBySipUri" message.
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Agent does not exist"));
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("error in GetAgentBySipUri"));
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetAgentBySipUri", ex));
            }
            response.Agent = agent;
            return response;
        }

        /// <summary>
        /// Inserts the agents one by one in a single transaction. It returns their new ids in
        /// request order, so three agents yield three ids whose positions match request.Agents.
        /// </summary>
        public CreateResponse Post(CreateAgents request)
        {
            var response = new CreateResponse();
            // request.Agents.Count is read before any try block, so a null list escapes without
            // being turned into an HttpError.
            var IDs = new List<long>(request.Agents.Count);

            using (IDbTransaction trans = Db.BeginTransaction())
            {
                try
                {
                    foreach (Agent agent in request.Agents)
                    {
                        Db.Insert(agent);
                        // Read right after each insert on the same connection, so the id belongs
                        // to the row just inserted.
                        var insertedId = Db.GetLastInsertId();
                        IDs.Add(insertedId);
                    }

                    // Commit happens only after every insert, so a failure on the second of three
                    // agents leaves none of them stored.
                    trans.Commit();
                }
                catch (Exception dbEx)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception ex)
                    {
                        // If the rollback itself fails, the 400 below wraps the rollback
                        // exception, and the original insert error is never logged.
                        log.ErrorException(
                            "An exception of type " + ex.GetType() +
                            " was encountered while attempting to roll back the transaction.", ex);

                        throw new HttpError(HttpStatusCode.BadRequest,
                            new ArgumentException("Insert agent/s failed", ex));
                    }

                    log.ErrorException(
                        "An exception of type " + dbEx.GetType() +
                        " was encountered while inserting the data.", dbEx);
                    log.Error("Neither record was written to database.");

                    throw new HttpError(HttpStatusCode.BadRequest,
                        new ArgumentException("Insert agent/s failed", dbEx));
                }

                response.IdList = IDs;

                return response;
            }
        }

        /// <summary>
        /// Updates only agents that already exist. The existence check and UpdateAll share one
        /// transaction, and any failure, including a failed check, ends in a rollback and a 400.
        /// </summary>
        public void Put(ModifyAgents request)
        {
            using (IDbTransaction trans = Db.BeginTransaction())
            {
                try
                {
                    var qryExAgents = Db.GetByIds<Agent>(request.Agents.Select(a => a.Id));
                    // One row comes back for each existing Id, so if any given Id has no row the
                    // counts differ and nothing is updated. This NotSupportedException is caught
                    // below and handled like a database error.
                    if (qryExAgents.Count != request.Agents.Count)
                    {
                        throw new NotSupportedException("PUT only supports modifying existing data. Use POST to insert new data");
                    }

                    Db.UpdateAll(request.Agents);
                    trans.Commit();
                }
                catch (Exception dbEx)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception ex)
                    {
                        log.ErrorException(
                            "An exception of type " + ex.GetType() +
                            " was encountered while attempting to roll back the transaction.", ex);

                        throw new HttpError(HttpStatusCode.BadRequest,
                            new ArgumentException("Update agent/s failed", ex));
                    }

                    log.ErrorException(
                        "An exception of type " + dbEx.GetType() +
                        " was encountered while updating the data.", dbEx);
                    log.Error("Neither record was written to database.");

                    throw new HttpError(HttpStatusCode.BadRequest,
                        new ArgumentException("Update agent/s failed", dbEx));
                }
            }
        }

        /// <summary>
        /// Both delete routes differ only in where IdList comes from, and both share DoDelete.
        /// </summary>
        public void Delete(DeleteAgentsViaUrl request)
        {
            this.DoDelete(request.IdList);
        }

        public void Delete(DeleteAgentsViaBody request)
        {
            this.DoDelete(request.IdList);
        }


        private void DoDelete(List<long> IdList)
        {
            // A null or empty list is rejected with a 400 before any transaction is opened.
            if (IdList != null && IdList.Count > 0)
            {
                using (IDbTransaction trans = Db.BeginTransaction())
                {
                    try
                    {
                        foreach (var agentId in IdList)
                        {
                            // Link rows in Agent2Group are removed first, one agent at a time, so
                            // no group link is left naming a removed agent. All deletes share the
                            // transaction.
                            Db.Delete<Agent2Group>(x => x.Where(a => a.AgentId == agentId));
                        }

                        Db.DeleteByIds<Agent>(IdList);
                        // Commit happens only after both the link deletes and the agent deletes
                        // succeed. A failure in either rolls back both.
                        trans.Commit();
                    }
                    catch (Exception dbEx)
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception ex)
                        {
                            log.ErrorException(
                                "An exception of type " + ex.GetType() +
                                " was encountered while attempting to roll back the transaction.", ex);

                            throw new HttpError(HttpStatusCode.BadRequest,
                                new ArgumentException("Transaction failed", ex));
                        }

                        log.ErrorException(
                            "An exception of type " + dbEx.GetType() +
                            " was encountered while deleting the data.", dbEx);
                        log.Error("Neither record was written to database.");

                        throw new HttpError(HttpStatusCode.BadRequest,
                            new ArgumentException("Transaction failed", dbEx));
                    }
                }
            }
            else
            {
                log.Error("Can't delete agent/s cause no id had passed");
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Can't delete agent/s cause no id had passed"));
            }
        }

        /// <summary>
        /// Builds a WHERE text from the non-empty fields of the request, joined by the chosen
        /// operand, and runs it with each value passed as a separate argument.
        /// </summary>
        public GetAllAgentsResponse Get(SearchAgents request)
        {
            var response = new GetAllAgentsResponse();
            
            var sb = new StringBuilder(200);
            var args = new List<object>();
            string leadString = "";
            // The seed clause is the identity of the chosen operator. With AND, "1=1" keeps all
            // rows until a filter narrows them; with OR, "0=1" matches none until a filter adds
            // some. So an OR search with no filters returns no agents, and an AND search with none
            // returns all of them. For any other Operand value, neither a seed nor a joiner is
            // written.
            if (request.Operand.Equals(EOperand.and))
            {
                sb.Append("1=1 ");
                leadString = " AND ";
            }
            else if (request.Operand.Equals(EOperand.or))
            {
                sb.Append("0=1 ");
                leadString = " OR ";
            }

            if (!string.IsNullOrEmpty(request.SipUri))
            {
                sb.Append(leadString);
                // The placeholder index is the current args.Count, so each {n} lines up with the
                // value added just after it. With SipUri "abc" and DisplayName "Bob" under AND,
                // the text is "1=1  AND SipUri like {0} AND DisplayName like {1}" and the args are
                // "%abc%" and "%Bob%".
                sb.Append("SipUri like {" + args.Count + "}");
                // Wrapping the value in % turns the LIKE into a substring match.
                args.Add("%" + request.SipUri + "%");
            }
            if (!string.IsNullOrEmpty(request.TelUri))
            {
                sb.Append(leadString);
                sb.Append("TelUri like {" + args.Count + "}");
                args.Add("%" + request.TelUri + "%");
            }
            if (!string.IsNullOrEmpty(request.DisplayName))
            {
                sb.Append(leadString);
                sb.Append("DisplayName like {" + args.Count + "}");
                args.Add("%" + request.DisplayName + "%");
            }

            try
            {
                // The values go in through the args array rather than being appended to the text.
                var agents = Db.Select<Agent>(sb.ToString(), args.ToArray());
                response.Agents.AddRange(agents);
            }
            catch (Exception ex)
            {
                // Any query failure is logged as a warning and returned as a 400.
                log.WarnException("error in SearchAgents", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in SearchAgents", ex));
            }

            return response;
        }
    }
}

namespace Ivr.ServiceInterface
{
    using global::ServiceStack.Common.Web;

    using global::ServiceStack.ServiceInterface;

    using Ivr.ServiceModel.Operations;

    using NLog;

    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Linq;
    using System.Net;

    using Ivr.Common.Config;

    using global::ServiceStack.Text;

    using global::ServiceStack.OrmLite;

    public class ActiveDirectoriesService : Service
    {
        static Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets entry/s from AD according to request's params
        /// </summary>
        /// <param name="request"></param>
        /// <returns>Entries from AD</returns>
        public ActiveDirectoryEntriesResponse Get(ActiveDirectoryEntries request)
        {
            try
            {
 
                return SearchAdEntries(request.SearchRoot, request.Filter, request.ScoperStr, request.Attrs, request.PageSizeStr, request.SizeLimitStr);
            }

            catch (Exception exc)
            {
                log.WarnException("error in ActiveDirectoryEntries", exc);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in ActiveDirectoryEntries", exc));
            }
        }

        /// <summary>
        /// Gets IVR application endpoints
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public ApplicationEndpointsResponse Get(ApplicationEndpoints request)
        {
            ApplicationEndpointsResponse response = new ApplicationEndpointsResponse();
            try
            {
                // Load IVR application settings
                string applicationId = AppConfig.Instance.SystemRestrictedConfig.applicationId;
                ActiveDirectoryEntriesResponse adResponse = SearchAdEntries(null, string.Format("(msRTCSIP-OwnerUrn={0})", applicationId), null, new List<string>() { "displayname", "msrtcsip-primaryuseraddress", "msrtcsip-line" }, null, null);
                // Get IVR DIDs, which are also App Endpoints.
                List<string> ivrDids = this.Db.List<string>(Queries.IvrSipUris);
        
                 // Create objects for response
                 List<ApplicationEndpointDetails> aedl = new List<ApplicationEndpointDetails>();
           
                 foreach (ActiveDirectoryEntry adEntry in adResponse.AdEntries)
                 {
                     ApplicationEndpointDetails aed = new ApplicationEndpointDetails();

                     foreach (AdAttribute adAttribute in adEntry.AdAttributes)
                     {
                         // Check for an entry with no values
                         if (adAttribute != null && adAttribute.Values != null && adAttribute.Values.Count > 0)
                         {
                             log.Debug(string.Format("Entry DN: '{0}', Attribute Name: '{1}', Attribute Value: '{2}'", adEntry.Dn, adAttribute.Name, adAttribute.Values[0].data));
                         }
                         else if (adAttribute != null && adAttribute.Values != null)
                         {
                             log.Debug(string.Format("Entry DN: '{0}', Attribute Name: '{1}', no values for this attribute", adEntry.Dn, adAttribute.Name));
                         }

                         if (adAttribute.Name.Equals("msrtcsip-primaryuseraddress", StringComparison.OrdinalIgnoreCase) && adAttribute.Values.Count > 0 && !string.IsNullOrEmpty(adAttribute.Values[0].data))
                         {
                             aed.SipUri = adAttribute.Values[0].data;
                         }
                         else if (adAttribute.Name.Equals("displayName", StringComparison.OrdinalIgnoreCase) && adAttribute.Values.Count > 0 && !string.IsNullOrEmpty(adAttribute.Values[0].data))
                         {
                             aed.DisplayName = adAttribute.Values[0].data;
                         }
                         else if (adAttribute.Name.Equals("msrtcsip-line", StringComparison.OrdinalIgnoreCase) && adAttribute.Values.Count > 0 && !string.IsNullOrEmpty(adAttribute.Values[0].data))
                         {
                             aed.TelUri = adAttribute.Values[0].data;
                         }

                     }

                     // Check if the URI is an App Endpoint

                     string result = aed.SipUri == null ? null : ivrDids.FirstOrDefault(s => s.IndexOf(aed.SipUri, StringComparison.OrdinalIgnoreCase) >= 0);
                     if (string.IsNullOrEmpty(result))
                     {
                         aedl.Add(aed);
         
                         log.Debug(String.Format("Adding applicationEndpointDetails to response list. more details --> Dispaly Name: '{0}', Sip Uri: '{1}', Tel Uri: '{2}'",
                            aed.DisplayName, aed.SipUri, aed.TelUri));
                     }
                 }

                 response.ApplicationEndpointDetailsList = aedl;
        
            }
            catch (Exception exc)
            {
                log.WarnException("error in ApplicationEndpoints", exc);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in ApplicationEndpoints", exc));
            }
            return response;
        }


        /// <summary>
        /// Gets entry/s from AD according to specified search parameters.
        /// </summary>
        /// <param name="searchRootParam">Root from which to start search. The default is null, which means the first global catalog entry; an empty string means current domain</param>
        /// <param name="filterParam">query filter for objects. The default is objectClass=*"</param>
        /// <param name="scopeStrParam">"Base\OneLevel\Subtree\". The default is Subtree.</param>
        /// <param name="attrsParam">Value of the names of the properties to obtain for the DirectoryEntry object. Can also specify "distinguishedName" if needed.</param>
        /// <param name="pageSizeStrParam">pageSizeStr - one sets this property to a number that is 0 (zero) or greater. 
        ///  The server returns results in pages of this size. With result paging enabled, the server might limit the number of returned results to reduce resources on the server.
        ///  If the pageSize property is set to zero, the server does not page the resulting list of DirectoryEntry objects. The default is 0.
        /// </param>
        /// <param name="sizeLimitStrParam">Maximum count of results to return. The default is 0 (zero) that means unbounded</param>
        /// <returns></returns>
        private ActiveDirectoryEntriesResponse SearchAdEntries(
            string searchRootParam,
            string filterParam,
            string scopeStrParam,
            List<string> attrsParam,
            string pageSizeStrParam,
            string sizeLimitStrParam)
        {
            ActiveDirectoryEntriesResponse response = new ActiveDirectoryEntriesResponse();

            // Get search root. Can be specified or default in current domain.
            DirectoryEntry searchRootEntry;
            string searchRootStr = searchRootParam;
            if (searchRootStr == null)
            {
                using (DirectoryEntry de = new DirectoryEntry("GC:"))
                {
                    var enumerator = de.Children.GetEnumerator();
                    enumerator.MoveNext();
                    searchRootEntry = (DirectoryEntry)enumerator.Current;
                }
            }
            else if (searchRootStr == string.Empty)
            {
                searchRootEntry = new DirectoryEntry();
            }
            else
            {
                searchRootEntry = new DirectoryEntry(searchRootStr);
            }
            
            // Get filter. text that states the query filter for objects. If no value is set, "(objectClass=*)" is used for the query.
            string filterStr = filterParam;
            if (string.IsNullOrEmpty(filterStr))
            {
                filterStr = "(objectClass=*)";
            }


            // Get scope of search.
            string scopeStr = scopeStrParam;
            if (string.IsNullOrEmpty(scopeStr))
            {
                scopeStr = SearchScope.Subtree.ToString();
            }

            // Get the value of the enumeration SearchScope
            SearchScope searchScopeOb;
            if (scopeStr == SearchScope.Subtree.ToString())
            {
                searchScopeOb = SearchScope.Subtree;
            }
            else if (scopeStr == SearchScope.Base.ToString())
            {
                searchScopeOb = SearchScope.Base;
            }
            else if (scopeStr == SearchScope.OneLevel.ToString())
            {
                searchScopeOb = SearchScope.OneLevel;
            }
            else
            {
                log.Error(String.Format("Invalid argument: '{0}'", scopeStr));
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(String.Format("Invalid argument: '{0}'", scopeStr)));
            }

            // Get the attributes wished to be retrieved. Might be NULL, which means ALL attributes,
            List<string> attrs = attrsParam;
            
            // Get search limits details
            // pageSize 
            string pageSizeStr = pageSizeStrParam;
            int pageSize;
            if (!string.IsNullOrEmpty(pageSizeStr))
            {
                if (!int.TryParse(pageSizeStr, out pageSize))
                {
                    log.Error(String.Format("Invalid pageSize value '{0}'", pageSizeStr));
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(String.Format("Invalid pageSize value '{0}'", pageSizeStr)));
                }
            }
            else
            {
                pageSize = 0;
            }


            // sizeLimit
            string sizeLimitStr = sizeLimitStrParam;
            int sizeLimit;
            if (!string.IsNullOrEmpty(sizeLimitStr))
            {
                if (!int.TryParse(sizeLimitStr, out sizeLimit))
                {
                    log.Error(String.Format("Invalid sizeLimit value '{0}'", sizeLimitStr));
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(String.Format("Invalid sizeLimit value '{0}'", sizeLimitStr)));
                }
            }
            else
            {
                sizeLimit = 0;
            }

            using (searchRootEntry)
            using (DirectorySearcher ds = new DirectorySearcher(searchRootEntry, filterStr, attrs == null ? null : attrs.ToArray(), searchScopeOb))
            {
                log.Debug(String.Format("Active Directory search details: search root entry name '{0}', filter '{1}', scope '{2}' ",
                       searchRootEntry.Name, filterStr, searchScopeOb.ToString()));

                ds.PageSize = pageSize;

                ds.ReferralChasing = ReferralChasingOption.All;

                ds.SizeLimit = sizeLimit;

                // Find entries:
                using (SearchResultCollection results = ds.FindAll())
                {
                    response = SetResults(results, response);
                    log.Debug(String.Format("AD result count '{0}'", results.Count));
                }
            }
            return response;
        }


        /// <summary>
        /// Handles search results
        /// </summary>
        /// <param name="results"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private ActiveDirectoryEntriesResponse SetResults(SearchResultCollection results, ActiveDirectoryEntriesResponse response)
        {
            if (results.Count == 0)
            {
                return response;
            }
            foreach (SearchResult entry in results)
            {
                ActiveDirectoryEntry activeDirectoryEntry = new ActiveDirectoryEntry();

                // Set the DN of the entry
                activeDirectoryEntry.Dn = entry.Path;
                response.AdEntries.Add(activeDirectoryEntry);

                List<AdAttribute> attrs = new List<AdAttribute>();
                foreach (string name in entry.Properties.PropertyNames)
                {
                    if (name == "adspath")
                    {
                        continue;
                    }
                    else
                    {
                        AdAttribute adAttribute = new AdAttribute();
                        attrs.Add(adAttribute);
                        adAttribute.Name = name;
                        ResultPropertyValueCollection coll = entry.Properties[name];
                        List<Value> values = new List<Value>();
                        foreach (Object obj in coll)
                        {
                            if (!(obj is byte[]))
                            {
                                Value value = new Value();
                                value.data = obj.ToString();
                                values.Add(value);
                            }
                        }
                        adAttribute.Values = values;
                    }
                }
                activeDirectoryEntry.AdAttributes = attrs;
            }
            return response;
        }
    }

    /// <summary>
    /// Service for associating Agents with Groups
    /// </summary>
    public class Agents2GroupsService : Service
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets all agent2groups mappings
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public GetAllAgent2GroupResponse Get(GetAllAgent2Group request)
        {
            GetAllAgent2GroupResponse response = new GetAllAgent2GroupResponse();

            try
            {
                // OrmLite call.
                var res = base.Db.Select<Ivr.ServiceModel.Types.Agent2Group>();
              
                response.Agents2Groups.AddRange(res);
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetAllAgent2Group", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllAgent2Group", ex));
            }

            return response;
        }

        /// <summary>
        /// Gets all details of all Agents of a specified group
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public GetAgentsOfGroupResponse Get(GetAgentsOfGroup request)
        {
            GetAgentsOfGroupResponse response = new GetAgentsOfGroupResponse();

            try
            {
                // Get group
                var group = Db.GetByIdOrDefault<Ivr.ServiceModel.Types.TableGroup>(request.GroupId);

                // don't continue if group doesn't exist
                if (group == null)
                {
                    log.Error(string.Format("Specified group doesn't exist"));
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Specified group doesn't exist"));
                }

                var agents = Db.Select<AgentPriority>(Queries.AgentsWithPrioritiesOfGroup, request.GroupId);

                response.Group = group;
                response.AgentsWithPriorities = agents;

            }
            catch (HttpError)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetAgentsOfGroup", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAgentsOfGroup", ex));
            }

            return response;
        }

        /// <summary>
        /// Gets all details of all Groups which an Agent is associated with
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public GetGroupsOfAgentResponse Get(GetGroupsOfAgent request)
        {
            GetGroupsOfAgentResponse response = new GetGroupsOfAgentResponse();

            try
            {
                // Get agent
                var agent = Db.GetByIdOrDefault<Ivr.ServiceModel.Types.Agent>(request.AgentId);

                if (agent == null)
                {
                    log.Error(string.Format("Specified agent doesn't exist"));
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Specified agent doesn't exist"));
                }

                // OrmLite call.
                var groupsIds = Db.List<long>("select GroupId from Agent2Group WHERE AgentId={0}", request.AgentId);

                // OrmLite call.
                var groups = Db.GetByIds<Ivr.ServiceModel.Types.TableGroup>(groupsIds);

                response.agent = agent;
                response.groups = groups;

            }
            catch (HttpError)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetGroupsOfAgent", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetGroupsOfAgent", ex));
            }

            return response;
        }

        /// <summary>
        /// Gets IDs only of all Agents of a specified group
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public GetIdsResponse Get(GetAllAgentsIdsOfGroup request)
        {
            GetIdsResponse response = new GetIdsResponse();

            try
            {
                // OrmLite call.
                var agentsIds = Db.List<long>("select AgentId from Agent2Group WHERE GroupId={0}", request.GroupId);

                response.Ids = agentsIds;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetAllAgentsIdsOfGroup", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllAgentsIdsOfGroup", ex));
            }

            return response;
        }

        /// <summary>
        /// Adds several agent2groups mappings for one group
        /// </summary>
        /// <param name="request"></param>
        public void Post(AddAgentsToGroup request)
        {
            // Begin atomically behaving block
            using (var dbTrans = Db.BeginTransaction())
            {
                try
                {
                    // Check if group exists
                    var group = Db.IdOrDefault<Ivr.ServiceModel.Types.TableGroup>(request.GroupId);

                    if (group == null)
                    {
                        log.Error(string.Format("Group doesn't exist"));
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Group doesn't exist"));
                    }

                    // From here on parameters are valid enough to try and create the record.


                    // Fill in list of groups
                    List<Ivr.ServiceModel.Types.Agent2Group> agents2groups = new List<Ivr.ServiceModel.Types.Agent2Group>(request.AgentsIdsAndPriorities.Count);

                    foreach (var agentIdAndPriority in request.AgentsIdsAndPriorities)
                    {
                        var agent = Db.IdOrDefault<Ivr.ServiceModel.Types.Agent>(agentIdAndPriority.AgentId);

                        if (agent == null)
                        {
                            log.Error(string.Format("One or more agents doesn't exist"));
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("One or more agents doesn't exist"));
                        }
                        else
                        {
                            Ivr.ServiceModel.Types.Agent2Group agent2group = new Ivr.ServiceModel.Types.Agent2Group()
                            {
                                AgentId = agentIdAndPriority.AgentId,
                                GroupId = request.GroupId,
                                Priority = agentIdAndPriority.Priority
                            };
                            agents2groups.Add(agent2group);
                        }
                    }


                    // Insert agent2groups:
                    this.Db.InsertAll(agents2groups);

                    // Commit transaction
                    dbTrans.Commit();
                }
                // End of transaction block

                // Watch for exceptions
                catch (Exception ex)
                {
                    try
                    {
                        // This should never happen
                        dbTrans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType() + " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() + " was encountered while inserting the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));
                }
            }
        }

        /// <summary>
        /// Updates specific group (deletes all current agent2groups mappings and creates new ones) in an atomic process
        /// </summary>
        /// <param name="request"></param>
        public void Put(UpdateGroupWithAgents request)
        {
            // Begin atomically behaving block
            using (var dbTrans = Db.BeginTransaction())
            {
                try
                {
                    // Check if group exist
                    var group = Db.IdOrDefault<Ivr.ServiceModel.Types.TableGroup>(request.GroupId);

                    if (group == null)
                    {
                        log.Error(string.Format("Group doesn't exist"));
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Group doesn't exist"));
                    }

                    // Delete all agent2group mappings of the group
                    Db.Delete<Ivr.ServiceModel.Types.Agent2Group>(ev => ev.Where(g => g.GroupId == request.GroupId));

                    // Insert the updated mappings
                    foreach (var agentIdAndPriority in request.AgentsIdsAndPriorities)
                    {
                        var agent = Db.IdOrDefault<Ivr.ServiceModel.Types.Agent>(agentIdAndPriority.AgentId);

                        if (agent == null)
                        {
                            log.Error(string.Format("Agent doesn't exist"));
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Agent doesn't exist"));
                        }
                        else
                        {
                            Ivr.ServiceModel.Types.Agent2Group agent2group = new Ivr.ServiceModel.Types.Agent2Group()
                            {
                                AgentId = agentIdAndPriority.AgentId,
                                GroupId = request.GroupId,
                                Priority = agentIdAndPriority.Priority
                            };

                            // Insert agent2group:
                            Db.Insert(agent2group);
                        }
                    }

                    // Commit transaction
                    dbTrans.Commit();

                }
                // End of transaction block

                // Watch for exceptions
                catch (Exception ex)
                {
                    try
                    {
                        // This should never happen
                        dbTrans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType() + " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType() + " was encountered while updating the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));
                }
            }
        }

        /// <summary>
        /// Deletes the specified agent2groups mappings of a specified group
        /// </summary>
        /// <param name="request"></param>
        public void Delete(DeleteAgentsFromGroup request)
        {

            // Begin atomically behaving block
            using (var dbTrans = Db.BeginTransaction())
            {
                try
                {
                    // Delete the specified agent2group mappings
                    foreach (var agentId in request.AgentsIds)
                    {
                        Db.Delete<Ivr.ServiceModel.Types.Agent2Group>(ev => ev.Where(g => g.GroupId == request.GroupId && g.AgentId == agentId));
                    }

                    // Commit transaction
                    dbTrans.Commit();

                }
                // End of transaction block

                // Watch for exceptions
                catch (Exception ex)
                {
                    try
                    {
                        // This should never happen
                        dbTrans.Rollback();
                    }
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
        /// Gets IDs only of all Groups which an Agent is associated with
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public GetIdsResponse Get(GetAllGroupsIdsOfAgent request)
        {
            GetIdsResponse response = new GetIdsResponse();

            try
            {
                // Get agent2groups
                var groupsIds = Db.List<long>("select GroupId from Agent2Group WHERE AgentId={0}", request.AgentId);

                response.Ids = groupsIds;

            }
            catch (Exception ex)
            {
                log.WarnException("error in GetAllGroupsIdsOfAgent", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllGroupsIdsOfAgent", ex));
            }

            return response;
        }

        /// <summary>
        /// Deletes all agents2groups mappings
        /// </summary>
        /// <param name="request"></param>
        public void Delete(DeleteAllAgents2Groups request)
        {
            try
            {
                this.Db.DeleteAll<Ivr.ServiceModel.Types.Agent2Group>();
            }
            catch (Exception ex)
            {
                log.WarnException("error in DeleteAllAgents2Groups", ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in DeleteAllAgents2Groups", ex));
            }
        }

    }
}

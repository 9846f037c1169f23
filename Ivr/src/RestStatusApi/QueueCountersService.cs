/*
 * Serves three ACD queue GET routes from the Application's queue manager. Each handler sets the
 * matching DTO's static metadata, iterates the manager's queue snapshot and maps objects to DTOs
 * with ServiceStack's TranslateTo, which copies same-named properties. The counters and details
 * handlers take an optional queue name filter and answer 400 when a named queue is missing; the
 * totals handler maps a single queue.
 */
using Ivr.Acd;
using ServiceStack.Common;
using System;
using System.Linq;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Queue counters webservice
    /// </summary>
    class QueueCountersService : ServiceStack.ServiceInterface.Service
    {
        /// <summary>
        /// Get request handler
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns>Response</returns>
        public GetQueueCountersResponse Get(GetQueueCountersRequest request)
        {
            var response = new GetQueueCountersResponse();
            response.Metadata = QueueCountersDto.Metadata;

            var queueMgr = TryResolve<Application>().AcdQueueManager;
            bool foundQueue = false;

            // An empty Name selects every queue; otherwise names compare ordinal and
            // case-insensitive, so 'Sales' also matches 'SALES'.
            foreach (AcdQueue queue in queueMgr.GetSnapshot())
            {
                if (string.IsNullOrEmpty(request.Name) || request.Name.Equals(queue.QueueName, StringComparison.OrdinalIgnoreCase))
                {
                    // Call to rest api is case insensitive: Uppercasing is equal to lowercasing, so 'uppercase' is also accepted
                    foundQueue = true;
                    response.QueueCounters.Add(queue.TranslateTo<QueueCountersDto>());
                }
            }

            // An empty Name with no queues returns an empty list, not an error.
            if (!foundQueue && !string.IsNullOrEmpty(request.Name))
            {
                throw new ServiceStack.Common.Web.HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(string.Format("Queue '{0}' not found", request.Name)));
            }

            return response;
        }
        
        /// <summary>
        /// Get details request handler
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns>Response</returns>
        public GetQueueDetailsResponse Get(GetQueueDetailsRequest request)
        {
            var response = new GetQueueDetailsResponse();
            response.Metadata = QueueDetailsDto.Metadata;

            var queueMgr = TryResolve<Application>().AcdQueueManager;
            bool foundQueue = false;

            foreach (AcdQueue queue in queueMgr.GetSnapshot())
            {
                if (string.IsNullOrEmpty(request.Name) || request.Name.Equals(queue.QueueName, StringComparison.OrdinalIgnoreCase))
                {
                    // Call to rest api is case insensitive: Uppercasing is equal to lowercasing, so 'uppercase' is also accepted
                    foundQueue = true;
                    // The entry snapshot is copied to an array first, and each entry yields one
                    // row, so a matching queue with no waiting calls adds nothing yet still counts
                    // as found.
                    AcdQueueEntry[] queueEntries = queue.GetSnapshot().ToArray();
                    foreach (AcdQueueEntry queueEntry in queueEntries)
                    {
                        QueueDetailsDto detailsDto = queueEntry.TranslateTo<QueueDetailsDto>();
                        // SessionStatus carries IgnoreMapping and is filled here by mapping the
                        // entry's call session separately into its own status DTO.
                        detailsDto.SessionStatus = queueEntry.CallSession.TranslateTo<CallSessionStatusDto>();
                        response.QueueDetails.Add(detailsDto);
                    }
                }
            }

            // Same rule as the counters handler: a named queue absent from the snapshot gives 400
            // Bad Request.
            if (!foundQueue && !string.IsNullOrEmpty(request.Name))
            {
                throw new ServiceStack.Common.Web.HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(string.Format("Queue '{0}' not found", request.Name)));
            }

            return response;
        }

        /// <summary>
        /// Get total counters request handler
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns>Response</returns>
        public GetTotalQueueCountersResponse Get(GetTotalQueueCountersRequest request)
        {
            var response = new GetTotalQueueCountersResponse();
            response.Metadata = TotalQueueCountersDto.Metadata;

            var queueMgr = TryResolve<Application>().AcdQueueManager;

            // Only the first queue in the snapshot is mapped before the loop breaks; with no
            // queues TotalQueueCounters stays null.
            foreach (AcdQueue queue in queueMgr.GetSnapshot())
            {
                response.TotalQueueCounters = queue.TranslateTo<TotalQueueCountersDto>();
                break;
            }

            return response;
        }
    }
}

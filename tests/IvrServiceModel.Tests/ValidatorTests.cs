/*
 * Calls each request validator directly with the HTTP method the REST host would use. Each check
 * compares the exact list of "property: message" lines, so both the messages and their order are
 * part of what is tested. Every family is tried with a request that passes and with bad variants,
 * including missing nested objects, which are reported as errors rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using Ivr.ServiceModel.Validators;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface.Validation;
using Xunit;

namespace IvrServiceModel.Tests
{
    /// <summary>
    /// Each family: a good request passes, bad ones fail with the validator's message, validated as the
    /// REST host does for the request's HTTP method.
    /// </summary>
    public class ValidatorTests
    {
        /// <summary>
        /// Flattens the failures to "PropertyName: ErrorMessage" in the order the validator
        /// produced them; the asserts compare these lists in order.
        /// </summary>
        static List<string> Errors(IValidator validator, object request, string httpMethod)
        {
            return validator.ValidateRequest(request, httpMethod).Errors.Select(e => e.PropertyName + ": " + e.ErrorMessage).ToList();
        }

        /// <summary>
        /// Gives each agent an empty AgentData, since a missing one is an error of its own.
        /// </summary>
        static Agent Agent(long id, string sipUri)
        {
            return new Agent { Id = id, SipUri = sipUri, AgentData = new AgentData() };
        }

        [Fact]
        public void AgentsNeedSipUriAndIdOnModify()
        {
            // A single agent with a sip: URI passes creation with no errors.
            Assert.Empty(Errors(new CreateAgentsValidator(), new CreateAgents { Agents = new List<Agent> { Agent(0, "sip:a@example.test") } }, "POST"));
            Assert.Equal(new[] { "Agents[0].SipUri: Sip Uri should start with 'sip:'" },
                Errors(new CreateAgentsValidator(), new CreateAgents { Agents = new List<Agent> { Agent(0, "a@example.test") } }, "POST"));
            // An Id of 0 breaks two rules at once: it counts as empty and it is not greater than
            // 0.
            Assert.Equal(new[] { "Agents[0].Id: 'Id' should not be empty.", "Agents[0].Id: Id should be greater than 0" },
                Errors(new ModifyAgentsValidator(), new ModifyAgents { Agents = new List<Agent> { Agent(0, "sip:a@example.test") } }, "PUT"));
            // An empty Agents list is reported on the list itself, not on any item.
            Assert.Equal(new[] { "Agents: 'Agents' should not be empty." }, Errors(new CreateAgentsValidator(), new CreateAgents { Agents = new List<Agent>() }, "POST"));
        }

        [Fact]
        public void IvrsCreateDisabledWithoutTreeAndModifyWithTree()
        {
            var tree = new IvrTreeConfig { IvrNodesConfig = new List<IvrNodeConfig>() };
            Assert.Empty(Errors(new CreateIvrValidator(), new CreateIvr { Ivr = new TableIvr { Name = "main" } }, "POST"));
            // Creation requires a name and rejects IsEnabled true, so an IVR always starts
            // disabled.
            Assert.Equal(new[] { "Ivr.Name: 'Name' should not be empty.", "Ivr.IsEnabled: Field IsEnabled must equal to 'false' in ivr creation" },
                Errors(new CreateIvrValidator(), new CreateIvr { Ivr = new TableIvr { Name = "", IsEnabled = true } }, "POST"));

            Assert.Empty(Errors(new ModifyIvrValidator(), new ModifyIvr { Ivr = new TableIvr { Id = 4, Name = "main", IvrTree = tree } }, "PUT"));
            // A modify without Id and tree gives three errors; the missing tree fails both a null
            // check and an emptiness check.
            Assert.Equal(new[] { "Ivr.Id: Id is missing or not greater than 0", "Ivr.IvrTree: 'Ivr Tree' must not be empty.", "Ivr.IvrTree: 'Ivr Tree' should not be empty." },
                Errors(new ModifyIvrValidator(), new ModifyIvr { Ivr = new TableIvr { Name = "main", IsEnabled = true } }, "PUT"));
        }

        [Fact]
        public void MissingPartsAreReportedNotThrown()
        {
            // A request with no Ivr at all gives the same pair of messages for both modify
            // validators instead of an exception.
            Assert.Equal(new[] { "Ivr: 'Ivr' must not be empty.", "Ivr: 'Ivr' should not be empty." }, Errors(new ModifyIvrValidator(), new ModifyIvr(), "PUT"));
            Assert.Equal(new[] { "Ivr: 'Ivr' must not be empty.", "Ivr: 'Ivr' should not be empty." }, Errors(new ModifyIvrTempValidator(), new ModifyIvrTemp(), "PUT"));
            // An agent with only a TelUri and no AgentData yields just the AgentData error.
            Assert.Equal(new[] { "Agents[0].AgentData: 'Agent Data' must not be empty." },
                Errors(new CreateAgentsValidator(), new CreateAgents { Agents = new List<Agent> { new Agent { TelUri = "tel:+15550100" } } }, "POST"));
            // A secure interface with no certificate thumbprint fails on CertThunbPrint.
            Assert.Equal(new[] { "SipInterfaces[0].CertThunbPrint: certificate doesn't exist" },
                Errors(new CreateSipInterfacesValidator(), new CreateSipInterfaces { SipInterfaces = new List<SipInterface> { new SipInterface { Name = "tls", PrimaryProxyId = 1, IsSecure = true } } }, "POST"));
        }

        [Fact]
        public void QueuesCheckTimeoutOnlyWhenEnabled()
        {
            // A period of 9 is below the minimum of 10 but passes because the timeout is disabled.
            var queue = new Queue { Name = "support", QueueData = new QueueData { TimeOutPeriod = 9 } };
            var request = new CreateQueues { Queues = new List<Queue> { queue } };
            Assert.Empty(Errors(new CreateQueuesValidator(), request, "POST"));

            // Once the timeout is enabled with OtherQueue, three checks apply: the period must be
            // at least 10, TimeOutQueueId must be above 0 and TimeOutDest must be empty.
            queue.QueueData.IsEnabledTimeOutPeriod = true;
            queue.QueueData.TimeOutPeriodAction = EAction.OtherQueue;
            queue.QueueData.TimeOutDest = "sip:x@example.test";
            Assert.Equal(new[]
            {
                "Queues[0].QueueData.TimeOutPeriod: 'Time Out Period' must be greater than or equal to '10'.",
                "Queues[0].QueueData.TimeOutQueueId: 'Time Out Queue Id' must be greater than '0'.",
                "Queues[0].QueueData.TimeOutDest: When action is OtherQueue,field 'TimeoutDest' should be null or empty",
            }, Errors(new CreateQueuesValidator(), request, "POST"));
        }

        [Fact]
        public void BusinessHoursIntervalsInRangeAndInOrder()
        {
            // A 9-to-17 Monday interval passes; the same object is then changed in place and
            // validated again.
            var interval = new Interval { StartHour = 9, EndHour = 17 };
            var hours = new BuisnessHour
            {
                Id = 1, Name = "office",
                BuisnessHourData = new BuisnessHourData { Week = new Dictionary<DayOfWeek, DayWorkHours> { { DayOfWeek.Monday, new DayWorkHours { intervals = new List<Interval> { interval } } } } }
            };
            var request = new ModifyBuisnessHours { BuisnessHours = new List<BuisnessHour> { hours } };
            Assert.Empty(Errors(new ModifyBuisnessHoursValidator(), request, "PUT"));

            // StartHour 24 breaks the 0–23 range and also fails the check made on the intervals
            // list.
            interval.StartHour = 24;
            Assert.Equal(new[]
            {
                "BuisnessHours[0].BuisnessHourData.Week[0].Value.intervals[0].StartHour: 'Start Hour' must be between 0 and 23. You entered 24.",
                "BuisnessHours[0].BuisnessHourData.Week[0].Value.intervals: The specified condition was not met for 'intervals'.",
            }, Errors(new ModifyBuisnessHoursValidator(), request, "PUT"));
        }

        [Fact]
        public void PromptsAndSipInterfacesRejectBadNamesAndProxies()
        {
            var prompt = new TablePrompt { Id = 2, Name = "welcome", Language = "en-US", Type = PType.Text, Text = "Hello" };
            Assert.Empty(Errors(new UpdatePromptTextValidator(), new UpdatePromptText { Prompts = new List<TablePrompt> { prompt } }, "PUT"));
            // A space makes the name illegal, and a File type is refused by the text-prompt
            // update, which needs TEXT with non-empty Text.
            prompt.Name = "wel come";
            prompt.Type = PType.File;
            Assert.Equal(new[] { "Prompts[0].Name: Illegal file name", "Prompts[0].Type: TYPE should be TEXT, and Text can't be empty" },
                Errors(new UpdatePromptTextValidator(), new UpdatePromptText { Prompts = new List<TablePrompt> { prompt } }, "PUT"));

            // Distinct primary and backup proxies pass.
            var sip = new SipInterface { Name = "trunk", PrimaryProxyId = 1, BackupProxyId = 2 };
            Assert.Empty(Errors(new CreateSipInterfacesValidator(), new CreateSipInterfaces { SipInterfaces = new List<SipInterface> { sip } }, "POST"));
            // Setting the backup equal to the primary reports the error on PrimaryProxyId.
            sip.BackupProxyId = 1;
            Assert.Equal(new[] { "SipInterfaces[0].PrimaryProxyId: PrimaryProxyId cannot equal to BackupProxyId" },
                Errors(new CreateSipInterfacesValidator(), new CreateSipInterfaces { SipInterfaces = new List<SipInterface> { sip } }, "POST"));
        }
    }
}

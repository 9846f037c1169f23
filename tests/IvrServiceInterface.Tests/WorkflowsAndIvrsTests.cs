/*
 * Builds a holiday, business hours and a queue, then a workflow that references all three. It
 * checks that the holiday cannot be deleted until that workflow is. It also walks an IVR through
 * the lifecycle: temporary tree, validation, commit, modify, revert and enable. A handler on the
 * shared DbContext decides whether a tree is valid.
 */
using System;
using System.Linq;
using Ivr.ServiceModel.Operations;
using Xunit;

namespace IvrServiceInterface.Tests
{
    [Collection("ivr")]
    public class WorkflowsAndIvrsTests
    {
        readonly IvrHost host;
        public WorkflowsAndIvrsTests(IvrHost host) { this.host = host; }

        [Fact]
        public void AWorkflowKeepsTheHolidayItUsesFromBeingDeleted()
        {
            // The holiday is created active, with one date range.
            var holidayId = (long)host.Ok("POST", "holidays", new { Holidays = new[] { new { Name = "xmas", HolidaysData = new[] {
                new { Name = "xmas", StartDate = new DateTime(2026, 12, 24), EndDate = new DateTime(2026, 12, 26), IsActivated = true } } } } })["IdList"][0];
            // Only Monday is given, with one interval from 9:00 to 17:00.
            var hoursId = (long)host.Ok("POST", "buisnessHours", new { BuisnessHours = new[] { new { Name = "office", BuisnessHourData = new { Week = new {
                Monday = new { IsEnabled = true, intervals = new[] { new { StartHour = 9, StartMinute = 0, EndHour = 17, EndMinute = 0 } } } } } } } })["IdList"][0];
            var queueId = (long)host.Ok("POST", "queues", new { Queues = new[] { new { Name = "wfqueue", QueueData = new { } } } })["IdList"][0];
            var workflowId = (long)host.Ok("POST", "workflows", new { WorkFlows = new[] { new { Name = "main", WorkFlowData = new {
                HolidayId = holidayId, BuisnessHourId = hoursId, QueueId = queueId, Language = "en-US",
                WelcomePrompt = new { IsEnabled = false }, HolidaysPrompt = new { IsEnabled = false }, BuisnessHoursPrompt = new { IsEnabled = false } } } } })["IdList"][0];

            // The workflow is looked up by name and must return the holiday id it was created
            // with.
            Assert.Equal(holidayId, (long)host.Ok("GET", "workflows/name/main")["WorkFlow"]["WorkFlowData"]["HolidayId"]);
            Assert.Equal(9, (int)host.Ok("GET", "buisnessHours/id/" + hoursId)["BuisnessHour"]["BuisnessHourData"]["Week"]["Monday"]["intervals"][0]["StartHour"]);
            // While a workflow references the holiday, its delete is refused with 400; deleting
            // the workflow first lets it go.
            var refused = host.Call("DELETE", "holidays/" + holidayId);
            Assert.Equal(400, refused.Status);
            Assert.Contains("used by one or more workflows", refused.Text);

            host.Ok("DELETE", "workflows/" + workflowId);
            host.Ok("DELETE", "holidays/" + holidayId);
            // Only the reply text is checked after deletion, not the status code.
            Assert.Contains("Holiday does not exist", host.Call("GET", "holidays/id/" + holidayId).Text);
        }

        [Fact]
        public void AnIvrTreeIsValidatedCommittedRevertedAndEnabled()
        {
            // Stands in as the validator: a tree with no nodes is marked invalid with a message;
            // any other tree is left as it is.
            EventHandler<IvrValidateEventArgs> validator = (s, e) =>
            {
                if (e.IvrToValidate.Ivr.IvrTree.IvrNodesConfig.Count == 0)
                {
                    e.IvrToValidate.IsValid = false;
                    e.IvrToValidate.Exception = new Exception("the tree has no node");
                }
            };
            // The handler is detached in finally since the DbContext outlives this test.
            host.DbContext.IvrValidateEvent += validator;
            try
            {
                var tree = new { IvrNodesConfig = new[] { new { Name = "start", Action = "PlayPrompt" } } };
                // A new IVR is stored with the tree only in IvrTreeTemp, so it is not yet
                // committed.
                var id = (long)host.Ok("POST", "ivrs/modify", new { Ivr = new { Name = "menu", IvrTreeTemp = tree } })["Id"];

                // The validate route reports an empty tree as invalid in its answer with a 2xx
                // status, while commit with the same tree gives 400.
                Assert.False((bool)host.Ok("PUT", "ivrs/tree/validate", new { IvrTree = new { IvrNodesConfig = new object[0] } })["IvrValidatorAnswer"]["IsValid"]);
                Assert.Equal(400, host.Call("PUT", "ivrs/commit", new { Ivr = new { Id = id, Name = "menu", IvrTree = new { IvrNodesConfig = new object[0] } } }).Status);
                Assert.True((bool)host.Ok("PUT", "ivrs/commit", new { Ivr = new { Id = id, Name = "menu", IvrTree = tree } })["IsValid"]);
                // Committing clears Modified; storing a temp tree again through modify sets it
                // back to true.
                Assert.False((bool)host.Ok("GET", "ivrs/id/" + id)["Ivr"]["Modified"]);
                host.Ok("PUT", "ivrs/modify", new { Ivr = new { Id = id, Name = "menu", IvrTreeTemp = tree } });
                Assert.True((bool)host.Ok("GET", "ivrs/id/" + id)["Ivr"]["Modified"]);

                // Revert drops the temp tree, so Modified is false again and the committed tree is
                // kept.
                host.Ok("PUT", "ivrs/revert", new { Id = id });
                // The IVR is enabled by its name in capitals, so this depends on the name lookup
                // ignoring case.
                host.Ok("PUT", "ivrs/isEnable", new { Name = "MENU", IsEnabled = true });
                var ivr = host.Ok("GET", "ivrs/id/" + id)["Ivr"];
                Assert.False((bool)ivr["Modified"]);
                Assert.True((bool)ivr["IsEnabled"]);
                // The tree still holds the node from the commit before the revert.
                Assert.Equal("start", (string)ivr["IvrTree"]["IvrNodesConfig"][0]["Name"]);
            }
            finally
            {
                host.DbContext.IvrValidateEvent -= validator;
            }
        }
    }
}

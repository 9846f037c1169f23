/*
 * Drives the IVR with real SIP calls. Each test defines a tree of nodes through the shared IvrApp,
 * places calls from Caller endpoints and waits for named events in the caller's event queue. Str,
 * List and Int wrap values in typed config objects, and Node joins them into a node whose id is
 * also its name. Agent makes answering endpoints that log "call from" and "tone" lines into a
 * queue. QueueIvr and the local helpers in the last test chain agents, groups, queues and
 * workflows through the ids that the REST routes return. The IvrApp instance is shared by the
 * "ivr" collection, so each test uses its own IVR name and SIP addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Xunit;

namespace Ivr.Tests
{
    /// <summary>Calls offered through the UCMA stand-in run through the IVR tree.</summary>
    [Collection("ivr")]
    public partial class CallTests
    {
        /// <summary>
        /// The running IVR application, shared by every test in the "ivr" collection and handed in
        /// by xUnit through the constructor.
        /// </summary>
        readonly IvrApp ivr;

        public CallTests(IvrApp ivr)
        {
            this.ivr = ivr;
        }

        /// <summary>
        /// Each helper builds an object whose ValueType names the field that holds the value. For
        /// example, Int(1000) gives { ValueType = "IntVal", IntVal = 1000 }.
        /// </summary>
        static object Str(string value) => new { ValueType = "StringVal", StringVal = value };
        static object List(params string[] values) => new { ValueType = "StringList", StringList = values };
        static object Int(int value) => new { ValueType = "IntVal", IntVal = value };

        /// <summary>
        /// The id is used as both Id and Name, so NextId values point at it and IvrStartNode events
        /// report it as NodeName=&lt;id&gt;.
        /// </summary>
        static object Node(string id, string action, object config) => new { Id = id, Name = id, Action = action, Config = config };

        [Fact]
        public void AMenuFollowsTheKeyPressedAnInvalidKeyAndATimeout()
        {
            var uri = ivr.CallsUri("menu");
            // A WAV prompt file: 16 kHz, 16-bit mono PCM, 0.1 s of silence.
            var wav = System.IO.Path.Combine(Environment.CurrentDirectory, "welcome.wav");
            // The numbers follow from the format in the comment above. The byte rate is 16000
            // samples × 2 bytes = 32000, the block align is 2, the data is 32000 × 0.1 s = 3200
            // zero bytes, and the RIFF size is 36 + 3200 = 3236.
            using (var w = new System.IO.BinaryWriter(System.IO.File.Create(wav)))
            {
                w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 3200); w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
                w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(3200); w.Write(new byte[3200]);
            }
            // Only keys 1 and 2 lead anywhere; any other key is treated as no recognition.
            var choices = new Dictionary<string, object>
            {
                ["1"] = new Dictionary<string, object> { ["NextId"] = Str("one") },
                ["2"] = new Dictionary<string, object> { ["NextId"] = Str("two") },
            };
            // The prompt combines the WAV file with direct text. With silence and no-recognition
            // limits of 1 and a 1000 timeout, the error branches are reached after one retry.
            ivr.AddIvr("menu", new[]
            {
                Node("answer", "Accept", new { NextId = Str("menu") }),
                Node("menu", "Menu", new Dictionary<string, object>
                {
                    ["MainPrompt"] = List(":direct-file:" + wav, ":direct-text:Press one or two"),
                    ["MenuChoiceDtmf"] = new { ValueType = "StringDictDict", StringDictDict = choices },
                    ["MaximumSilence"] = Int(1),
                    ["MaximumNoRecognition"] = Int(1),
                    ["SilenceTimeOut"] = Int(1000),
                    ["SilenceErrorNextId"] = Str("silence"),
                    ["NoRecognitionErrorNextId"] = Str("wrong"),
                }),
                Node("one", "PlayPrompt", new { MainPrompt = List(":direct-text:You chose one"), NextId = Str("bye") }),
                Node("two", "PlayPrompt", new { MainPrompt = List(":direct-text:You chose two"), NextId = Str("bye") }),
                Node("wrong", "PlayPrompt", new { MainPrompt = List(":direct-text:Wrong key"), NextId = Str("bye") }),
                Node("silence", "PlayPrompt", new { MainPrompt = List(":direct-text:No key"), NextId = Str("bye") }),
                Node("bye", "Disconnect", new { }),
            }, uri);

            using (var caller = new Caller("sip:alice@far.test"))
            {
                // Each error is retried once (MaximumSilence / MaximumNoRecognition 1) before its branch.
                foreach (var (keys, branch) in new[] { ("2", "two"), ("77", "wrong"), ("", "silence") })
                {
                    var call = caller.Call(uri);
                    // Keys are sent only after the menu has reported that it is listening for
                    // DTMF.
                    caller.WaitForEvent("DtmfStartRecognize");
                    if (keys.Length > 0)
                    {
                        Caller.Press(call, keys.Substring(0, 1));
                    }
                    if (keys.Length > 1)
                    {
                        caller.WaitForEvent("MenuNoRecognitionRetry");
                        // The first DtmfStartRecognize is still in the queue, so the retry's
                        // listening is detected by counting two of them.
                        Caller.WaitFor(() => caller.Events.Count(e => e.StartsWith("DtmfStartRecognize")) == 2, "second recognition");
                        Caller.Press(call, keys.Substring(1));
                    }
                    caller.WaitForEvent("IvrStartNode", "NodeName=" + branch);
                    // Only the matched key gives a MenuResult, and its text carries the key
                    // pressed.
                    if (branch == "two") caller.WaitForEvent("MenuResult", "RecognizeResultText=2");
                    Caller.WaitFor(() => call.State == CallState.Terminated, "hang-up");
                    // The queue is emptied after each round so the next round's waits cannot match
                    // events left from this call.
                    while (caller.Events.TryDequeue(out _)) { }
                }
            }
        }

        [Fact]
        public void TextPromptsSpeakSessionValuesHoldingMarkupCharacters()
        {
            var uri = ivr.CallsUri("amp");
            // Registers a named text prompt in the IVR's global language. Its text and the direct
            // text below both embed ${CallerUser}.
            ivr.Ok("POST", "prompts/text/single", new { Name = "amp-bye", Language = Ivr.Common.Config.AppConfig.Instance.IvrGlobalConfig.Language, Text = "Bye ${CallerUser}" });
            ivr.AddIvr("amp", new[]
            {
                Node("answer", "Accept", new { NextId = Str("say") }),
                Node("say", "PlayPrompt", new { MainPrompt = List(":direct-text:Hello ${CallerUser}", "amp-bye"), NextId = Str("bye") }),
                Node("bye", "Disconnect", new { }),
            }, uri);

            // The caller's user part contains "&". Reaching PlayMainPromptEnd and then the bye
            // node shows that the value was spoken without breaking the prompt.
            using (var caller = new Caller("sip:tom&jerry@far.test"))
            {
                var call = caller.Call(uri);
                caller.WaitForEvent("PlayMainPromptEnd");
                caller.WaitForEvent("IvrStartNode", "NodeName=bye");
            }
        }

        [Fact]
        public void AMenuChoiceCarryingAPromptGoesOnToItsNode()
        {
            var uri = ivr.CallsUri("choice");
            // This choice carries a SilencePrompt next to its NextId, so the entry is not plain
            // text.
            var choices = new Dictionary<string, object>
            {
                ["1"] = new Dictionary<string, object> { ["NextId"] = Str("next"), ["SilencePrompt"] = List(":direct-text:Still there?") },
            };
            ivr.AddIvr("choice", new[]
            {
                Node("answer", "Accept", new { NextId = Str("menu") }),
                Node("menu", "Menu", new Dictionary<string, object>
                {
                    ["MainPrompt"] = List(":direct-text:Press one"),
                    ["MenuChoiceDtmf"] = new { ValueType = "StringDictDict", StringDictDict = choices },
                }),
                Node("next", "Disconnect", new { }),
            }, uri);

            using (var caller = new Caller("sip:ursula@far.test"))
            {
                var call = caller.Call(uri);
                caller.WaitForEvent("DtmfStartRecognize");
                Caller.Press(call, "1");
                // The extra entry must not keep the key from reaching its node.
                caller.WaitForEvent("IvrStartNode", "NodeName=next");
            }
        }

        [Fact]
        public void ExpandingAMenuChoiceKeepsItsEntriesThatAreNotText()
        {
            // Builds the choice dictionary directly, holding one text entry with a ${Target}
            // reference and one list entry.
            var choice = new Dictionary<string, Ivr.Common.IvrConfig.ConfigValueObject>
            {
                ["NextId"] = Ivr.Common.IvrConfig.ConfigValueObjectHelper.Create("${Target}"),
                ["SilencePrompt"] = Ivr.Common.IvrConfig.ConfigValueObjectHelper.Create(new List<string> { ":direct-text:Still there?" }),
            };
            var choices = new Dictionary<string, Dictionary<string, Ivr.Common.IvrConfig.ConfigValueObject>> { ["1"] = choice };

            // Expanding with Target=next substitutes the text entry. The list entry must come back
            // in the expanded dictionary unchanged instead of being dropped.
            var expanded = Ivr.Helpers.ConfigValueHelper.Expand(Ivr.Common.IvrConfig.ConfigValueObjectHelper.Create(choices),
                new Dictionary<string, string> { ["Target"] = "next" }).StringDictDict["1"];
            Assert.Equal("next", expanded["NextId"].StringVal);
            Assert.Equal(new[] { ":direct-text:Still there?" }, expanded["SilencePrompt"].StringList);
        }

        [Fact]
        public void AMessageIsRecordedToAFileUntilTheTerminationKey()
        {
            var uri = ivr.CallsUri("record");
            // Recording ends on the # key or after a maximum time of 30.
            ivr.AddIvr("record", new[]
            {
                Node("answer", "Accept", new { NextId = Str("record") }),
                Node("record", "Record", new { NextId = Str("play"), TerminationTone = Str("#"), RecordMaxTime = Int(30) }),
                // The recording (WMA) cannot be played by the synthesizer, so its alternate text is spoken and the call goes on.
                Node("play", "PlayPrompt", new { MainPrompt = List("${RecordFileName}"), NextId = Str("wait") }),
                Node("wait", "Menu", new { MainPrompt = List(":direct-text:Thank you"), NumberInputMinLength = Int(1), NumberInputMaxLength = Int(4), SilenceTimeOut = Int(30000), NextId = Str("bye") }),
                Node("bye", "Disconnect", new { }),
            }, uri);

            using (var caller = new Caller("sip:carol@far.test"))
            {
                var call = caller.Call(uri);
                caller.WaitForEvent("IvrStartNode", "NodeName=record");
                var recordings = System.IO.Path.Combine(Environment.CurrentDirectory, "Recordings");
                // Polls until the Recordings folder exists and holds exactly one Record-*.wma
                // file, which shows recording has started.
                Caller.WaitFor(() => System.IO.Directory.Exists(recordings) && System.IO.Directory.GetFiles(recordings, "Record-*.wma").Length == 1, "recording file");
                // # is the termination tone, so recording stops and the flow moves on through play
                // to wait.
                Caller.Press(call, "#");
                caller.WaitForEvent("IvrStartNode", "NodeName=wait");
                var file = System.IO.Directory.GetFiles(recordings, "Record-*.wma").Single();
                Assert.True(new System.IO.FileInfo(file).Length > 0);
                // Ends the call synchronously by calling End on the Begin result.
                call.EndTerminate(call.BeginTerminate(null, null));
                // Polls until the recording's file is removed after the call has ended.
                Caller.WaitFor(() => !System.IO.File.Exists(file), "recording deleted with the call");
            }
        }

        [Fact]
        public void HolidaysAndBusinessHoursChooseTheirBranchByDate()
        {
            var uri = ivr.CallsUri("calendar");
            // Creates an active, non-recurring holiday that runs from a day before now to a day
            // after, so the call certainly falls inside it. The POST answers with IdList, and the
            // first id is kept.
            var holidayId = (long)ivr.Ok("POST", "holidays", new { Holidays = new[] { new { Name = "today", HolidaysData = new[] {
                new { Name = "now", StartDate = DateTime.Now.AddDays(-1), EndDate = DateTime.Now.AddDays(1), IsActivated = true, IsRecurring = false } } } } })["IdList"][0];
            // Today's weekday is disabled with no intervals, so the current time is outside
            // business hours.
            var closedToday = new Dictionary<string, object> { [DateTime.Now.DayOfWeek.ToString()] = new { IsEnabled = false, intervals = new object[0] } };
            var hoursId = (long)ivr.Ok("POST", "buisnessHours", new { BuisnessHours = new[] { new { Name = "closed", BuisnessHourData = new { Week = closedToday } } } })["IdList"][0];
            // The hours node has only a business-hours id, so being outside hours sends the call
            // to holiday-check. That node has only the holiday id, and today is a holiday, so the
            // call goes to closed. If either check failed, the call would reach open.
            ivr.AddIvr("calendar", new[]
            {
                Node("answer", "Accept", new { NextId = Str("config") }),
                Node("config", "ChangeConfig", new { NextId = Str("hours"), SilenceTimeOut = Int(2000) }),
                Node("hours", "CheckHolidayBH", new { NextId = Str("open"), BuisnessHoursDbId = new { ValueType = "LongVal", LongVal = hoursId },
                    BuisnessHoursNextNode = Str("holiday-check"), HolidaysNextNode = Str("closed") }),
                Node("holiday-check", "CheckHolidayBH", new { NextId = Str("open"), HolidaysDbId = new { ValueType = "LongVal", LongVal = holidayId },
                    HolidaysNextNode = Str("closed"), BuisnessHoursNextNode = Str("closed") }),
                Node("open", "Disconnect", new { }),
                Node("closed", "Disconnect", new { }),
            }, uri);

            using (var caller = new Caller("sip:dave@far.test"))
            {
                var call = caller.Call(uri);
                caller.WaitForEvent("OutsideBusinessHours", "BusinessHoursSet=closed");
                caller.WaitForEvent("OnHoliday", "HolidaysSet=today");
                caller.WaitForEvent("IvrStartNode", "NodeName=closed");
                // The call must not have passed through open at any point.
                Assert.DoesNotContain(caller.Events, e => e.Contains("NodeName=open"));
                Caller.WaitFor(() => call.State == CallState.Terminated, "hang-up");
            }
        }

        [Fact]
        public void TheStatusRoutesCountTheRunningCalls()
        {
            // Registered under a plain SIP address with AddLyncIvr rather than a CallsUri.
            ivr.AddLyncIvr("counted", new[]
            {
                Node("answer", "Accept", new { NextId = Str("wait") }),
                Node("wait", "Menu", new { MainPrompt = List(":direct-text:Hold on"), NumberInputMinLength = Int(1), NumberInputMaxLength = Int(4), SilenceTimeOut = Int(30000), NextId = Str("bye") }),
                Node("bye", "Disconnect", new { }),
            }, "sip:counted@lync.test");
            using (var caller = new Caller("sip:erin@far.test"))
            {
                // Reads one named counter from the session totals. Baselines are taken before the
                // call, so counts left by other tests do not matter.
                Func<string, int> counter = name => (int)ivr.Ok("GET", "status/sessionTotalCounters")["TotalCallSessionCounters"][name];
                int received = counter("TotalInCallsReceived"), current = counter("AllInCallsEstablishedCurrent");
                var call = caller.Call("sip:counted@lync.test");
                // The call is established once the wait node has started, so the counters must
                // already include it.
                caller.WaitForEvent("IvrStartNode", "NodeName=wait");
                Assert.Equal(received + 1, counter("TotalInCallsReceived"));
                Assert.Equal(current + 1, counter("AllInCallsEstablishedCurrent"));
                Assert.Contains("sip:erin@far.test", ivr.Ok("GET", "status/calls")["CallSessionStatus"].ToString());
                // The history must hold an entry whose activity names the wait node; entries
                // without ActivityData are skipped by ?.
                Assert.Contains(ivr.Ok("GET", "status/history")["History"], h => (string)h["ActivityData"]?["NodeName"] == "wait");
                call.EndTerminate(call.BeginTerminate(null, null));
                // Only the current count drops back to the baseline; TotalInCallsReceived keeps
                // its increase and is not checked again.
                Caller.WaitFor(() => counter("AllInCallsEstablishedCurrent") == current, "call gone from the counters");
                Assert.DoesNotContain("sip:erin@far.test", ivr.Ok("GET", "status/calls")["CallSessionStatus"].ToString());
            }
        }

        [Fact]
        public void ATestCallCallsTheIvrSendsItsKeysAndShowsTheResult()
        {
            var choices = new Dictionary<string, object> { ["3"] = new Dictionary<string, object> { ["NextId"] = Str("three") } };
            ivr.AddLyncIvr("tested", new[]
            {
                Node("answer", "Accept", new { NextId = Str("menu") }),
                Node("menu", "Menu", new Dictionary<string, object>
                {
                    ["MainPrompt"] = List(":direct-text:Press three"),
                    ["MenuChoiceDtmf"] = new { ValueType = "StringDictDict", StringDictDict = choices },
                }),
                Node("three", "PlayPrompt", new { MainPrompt = List(":direct-text:Three"), NextId = Str("bye") }),
                Node("bye", "Disconnect", new { }),
            }, "sip:tested@lync.test");

            // Asks the IVR to place a test call to the given IVR and send the DTMF string "3". The
            // answer holds a session id for polling.
            var sessionId = (string)ivr.Ok("POST", "testCall/establish", new { IvrSipUri = "sip:tested@lync.test", DtmfString = "3" })["SessionId"];
            Assert.False(string.IsNullOrEmpty(sessionId));
            // The result is read while the call still adds to it: a read that meets it changing fails and is repeated.
            Newtonsoft.Json.Linq.JToken result = null;
            // The reply body is assigned to result inside the poll, so after the wait it holds the
            // final result.
            Caller.WaitFor(() =>
            {
                var reply = ivr.Call("GET", "testCall/" + sessionId);
                return reply.Status == 200 && (bool)(result = reply.Body["Result"])["IsFinal"];
            }, "final test call result");
            var events = result["Data"].ToString();
            // The events must show the key "3" sent and the three node reached.
            Assert.Contains("\"3\"", events);
            Assert.Contains("three", events);
            // The call is recorded to a file under the recordings folder.
            var recordings = System.IO.Directory.GetFiles(System.IO.Path.Combine(Environment.CurrentDirectory, "TestCallRecordings"), "*.wma", System.IO.SearchOption.AllDirectories);
            // Exactly one recorded file is reported, and it must be among the .wma files anywhere
            // under TestCallRecordings.
            Assert.Contains((string)Assert.Single(result["RecordedAudioFiles"]), recordings);
        }

        /// <summary>An agent on the far side: answers each call and notes the keys it hears.</summary>
        static Caller Agent(string uri, System.Collections.Concurrent.ConcurrentQueue<string> heard)
        {
            // Every incoming audio/video call is logged as "call from <uri>" and accepted
            // synchronously. Once the call is established, a ToneController logs each tone it
            // receives as "tone <n>".
            var agent = new Caller(uri);
            agent.Endpoint.RegisterForIncomingCall<AudioVideoCall>((s, e) =>
            {
                heard.Enqueue("call from " + e.RequestData.FromHeader.Uri);
                e.Call.StateChanged += (c, st) =>
                {
                    // Only the switch to Established attaches tones; all other state changes are
                    // ignored.
                    if (st.State != CallState.Established) return;
                    var tones = new ToneController();
                    tones.ToneReceived += (t, te) => heard.Enqueue("tone " + te.Tone);
                    // The call's Flow is polled until it is set, because the controller is
                    // attached to it.
                    Caller.WaitFor(() => e.Call.Flow != null);
                    tones.AttachFlow(e.Call.Flow);
                };
                e.Call.EndAccept(e.Call.BeginAccept(null, null));
            });
            return agent;
        }

        [Fact]
        public void ACallIsTransferredBlindOrCalledOutSentKeysAndConnected()
        {
            var blindUri = ivr.CallsUri("blind");
            // A blind transfer hands the caller to bob, and the IVR leg then ends.
            ivr.AddIvr("blind", new[]
            {
                Node("answer", "Accept", new { NextId = Str("transfer") }),
                Node("transfer", "Transfer", new { TransferUri = Str("sip:bob@agents.test"), TransferBlind = new { ValueType = "BoolVal", BoolVal = true } }),
            }, blindUri);
            var outUri = ivr.CallsUri("callout");
            // Calls bob out, sends the tones 4 and 2 on the outgoing leg, then connects the caller
            // to that leg.
            ivr.AddIvr("callout", new[]
            {
                Node("answer", "Accept", new { NextId = Str("callout") }),
                Node("callout", "CallOut", new { CallOutDestination = Str("sip:bob@agents.test"), NextId = Str("keys") }),
                Node("keys", "SendDtmf", new { DtmfTones = Str("4,2"), RunOnOutCall = new { ValueType = "BoolVal", BoolVal = true }, NextId = Str("connect") }),
                Node("connect", "Connect", new { }),
            }, outUri);

            var heard = new System.Collections.Concurrent.ConcurrentQueue<string>();
            using (var agent = Agent("sip:bob@agents.test", heard))
            using (var caller = new Caller("sip:frank@far.test"))
            {
                var call = caller.Call(blindUri);
                caller.WaitForEvent("TransferSuccess");
                Caller.WaitFor(() => heard.Contains("call from sip:frank@far.test"), "transferred call at the agent");
                // After the blind transfer, the caller's call to the IVR must end.
                Caller.WaitFor(() => call.State == CallState.Terminated, "IVR leg ended");

                // Clears the blind case's entries so the order check below sees only the callout
                // case.
                while (heard.TryDequeue(out _)) { }
                var second = caller.Call(outUri);
                caller.WaitForEvent("ConnectSuccess");
                // Bob must see the call first, then 4 and 2 in order, all before ConnectSuccess.
                Assert.Equal(new[] { "call from sip:frank@far.test", "tone 4", "tone 2" }, heard.ToArray());
                // A key pressed by the caller after the connect reaches bob, which shows the two
                // legs are bridged.
                Caller.Press(second, "9");
                Caller.WaitFor(() => heard.Contains("tone 9"), "caller connected to the agent");
            }
        }

        /// <summary>An IVR that queues its calls in <paramref name="queue"/>, served by one agent.</summary>
        string QueueIvr(string queue, string agentUri)
        {
            // Creates one agent that ignores presence, a serial group with an alert time of 10,
            // and a queue. It links agent to group and group to queue, each at priority 1, then
            // adds a workflow on that queue with every prompt off. The IVR's Rgs node finds the
            // workflow by its name, "<queue>-wf".
            var uri = ivr.CallsUri(queue);
            var agentId = (long)ivr.Ok("POST", "agents", new { Agents = new[] {
                new { SipUri = agentUri, DisplayName = queue + " agent", AgentData = new { IgnorePresence = true } } } })["IdList"][0];
            var groupId = (long)ivr.Ok("POST", "groups", new { Groups = new[] { new { Name = queue + "-group", AlertTime = 10, RoutingMethod = "serial", GroupData = new { } } } })["IdList"][0];
            var queueId = (long)ivr.Ok("POST", "queues", new { Queues = new[] { new { Name = queue, QueueData = new { } } } })["IdList"][0];
            ivr.Ok("POST", "group2agents/" + groupId, new { AgentsIdsAndPriorities = new[] { new { AgentId = agentId, Priority = 1 } } });
            ivr.Ok("POST", "queue2groups/" + queueId, new { GroupsIdsAndPriorities = new[] { new { GroupId = groupId, Priority = 1 } } });
            ivr.Ok("POST", "workflows", new { WorkFlows = new[] { new { Name = queue + "-wf", WorkFlowData = new {
                QueueId = queueId, Language = "en-US",
                WelcomePrompt = new { IsEnabled = false }, HolidaysPrompt = new { IsEnabled = false }, BuisnessHoursPrompt = new { IsEnabled = false } } } } });
            ivr.AddIvr(queue, new[]
            {
                Node("answer", "Accept", new { NextId = Str("queue") }),
                Node("queue", "Rgs", new { RgsWorkflowDbName = Str(queue + "-wf") }),
            }, uri);
            return uri;
        }

        [Fact]
        public void AQueuedCallIsOfferedToAFreeAgent()
        {
            var uri = QueueIvr("support", "sip:gina@agents.test");
            var heard = new System.Collections.Concurrent.ConcurrentQueue<string>();
            using (var agent = Agent("sip:gina@agents.test", heard))
            using (var caller = new Caller("sip:hank@far.test"))
            {
                var call = caller.Call(uri);
                caller.WaitForEvent("AcdAddToQueue", "QueueName=support");
                caller.WaitForEvent("AcdAgentCallStart", "AcdAgent=sip:gina@agents.test");
                Caller.WaitFor(() => heard.Contains("call from sip:hank@far.test"), "queued call at the agent");
                // The bridged call shows up as caller.Current, a different call from the one
                // placed, and must be established.
                Caller.WaitFor(() => caller.Current != call && caller.Current.State == CallState.Established, "caller bridged to the agent");
                Caller.Press(caller.Current, "5");
                Caller.WaitFor(() => heard.Contains("tone 5"), "caller connected to the agent");
                // Hanging up the bridged call must produce AcdAgentCallEnd for the same agent.
                caller.Current.EndTerminate(caller.Current.BeginTerminate(null, null));
                caller.WaitForEvent("AcdAgentCallEnd", "AcdAgent=sip:gina@agents.test");
            }
        }

        [Fact]
        public void TheCdrOfAQueuedCallIsWrittenToMongo()
        {
            var uri = QueueIvr("billing", "sip:ivan@agents.test");
            var heard = new System.Collections.Concurrent.ConcurrentQueue<string>();
            using (var agent = Agent("sip:ivan@agents.test", heard))
            using (var caller = new Caller("sip:judy@far.test"))
            {
                // Presence is set to Online before the call and to Away after it ends, which gives
                // the agent a presence change to record.
                Publish(agent, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Online);
                var call = caller.Call(uri);
                caller.WaitForEvent("AcdAgentCallStart", "AcdAgent=sip:ivan@agents.test");
                Caller.WaitFor(() => caller.Current != call && caller.Current.State == CallState.Established, "caller bridged to the agent");
                caller.Current.EndTerminate(caller.Current.BeginTerminate(null, null));
                caller.WaitForEvent("Terminated");
                Publish(agent, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Away);
            }
            var cdrs = new List<Ivr.ServiceModel.Types.CallDetailedRecord>();
            // Each poll clears the list and reads all ACD records within an hour either side of
            // now, until one for the billing queue appears.
            Caller.WaitFor(() =>
            {
                cdrs.Clear();
                ivr.App.MongoDb.ProcessAcdReportRange(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), (state, cdr) => { cdrs.Add(cdr); return true; }, null).Wait();
                return cdrs.Any(c => c.QueueName == "billing");
            }, "CDR in Mongo");
            var record = cdrs.Single(c => c.QueueName == "billing");
            var presence = new List<Ivr.ServiceModel.Types.AgentPresenceRecord>();
            Caller.WaitFor(() =>
            {
                presence.Clear();
                ivr.App.MongoDb.ProcessAgentsPresenceReportRange(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), (state, p) => { presence.Add(p); return true; }, null).Wait();
                return presence.Any(p => p.AgentUri == "sip:ivan@agents.test");
            }, "agent presence record in Mongo");
            Assert.Contains(presence, p => p.AgentUri == "sip:ivan@agents.test" && p.NewState == Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Online && p.TimeInState >= 0);
            Assert.Equal("sip:judy@far.test", record.CallerUri);
            Assert.Equal("sip:ivan@agents.test", record.AcdAgent);
            Assert.True(record.IsQueue);
            // The times must run Add2QueueTime ≤ AgentAnswerTime ≤ CallEndTime; the message prints
            // all three in round-trip format.
            Assert.True(record.CallEndTime >= record.AgentAnswerTime && record.AgentAnswerTime >= record.Add2QueueTime,
                record.Add2QueueTime.ToString("o") + " " + record.AgentAnswerTime.ToString("o") + " " + record.CallEndTime.ToString("o"));

            // IvrReportsService's reports service reads the same store.
            using (var reports = new IvrReportsService.Tests.ReportsService("00:05", ivr.Mongo))
            {
                // The reports service is given the same Mongo instance, and its CDR route over the
                // same window must include the record.
                var reported = Newtonsoft.Json.Linq.JArray.Parse(reports.PostRange("api/reports/cdr", DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1)));
                Assert.Contains(reported, c => (string)c["QueueName"] == "billing" && (string)c["AcdAgent"] == "sip:ivan@agents.test");
            }
        }

        [Fact]
        public void AScriptRunsWithItsHostObjectsAndModulesAndItsErrorsAreListed()
        {
            var scripts = System.IO.Path.Combine(Environment.CurrentDirectory, "Scripts");
            System.IO.Directory.CreateDirectory(scripts);
            System.IO.File.WriteAllText(System.IO.Path.Combine(scripts, "greeting.js"), "function greeting(name) { return 'hello ' + name; }");
            // Marks itself async, loads greeting.js through moduleLoader, then stores "hello "
            // plus the caller URI in the Greeting session variable and reports success.
            System.IO.File.WriteAllText(System.IO.Path.Combine(scripts, "main.js"),
                "ivr.SetScriptAsync();\n" +
                "moduleLoader({ load: 'greeting.js', complete: function () {\n" +
                "  ivr.SetSessionVar('Greeting', greeting(ivr.GetSessionVar('CallerUri')));\n" +
                "  ivr.SetScriptSuccess();\n" +
                "} });");
            // Calls a function that does not exist, so the node takes its error route, which also
            // points to bye here.
            System.IO.File.WriteAllText(System.IO.Path.Combine(scripts, "broken.js"), "undefinedFunction();");
            var uri = ivr.CallsUri("script");
            ivr.AddIvr("script", new[]
            {
                Node("answer", "Accept", new { NextId = Str("main") }),
                Node("main", "Script", new { ScriptFile = Str("main.js"), NextId = Str("say") }),
                Node("say", "PlayPrompt", new { MainPrompt = List(":direct-text:{Greeting}"), NextId = Str("broken") }),
                Node("broken", "Script", new { ScriptFile = Str("broken.js"), NextId = Str("bye"), ErrorNextId = Str("bye") }),
                Node("bye", "Disconnect", new { }),
            }, uri);

            using (var caller = new Caller("sip:kate@far.test"))
            {
                var call = caller.Call(uri);
                caller.WaitForEvent("IvrStartNode", "NodeName=say");
                caller.WaitForEvent("IvrStartNode", "NodeName=bye");
            }
            // The script error list must name the missing function and the failing script.
            var errors = ivr.Ok("GET", "status/scriptErr").ToString();
            Assert.Contains("undefinedFunction", errors);
            Assert.Contains("broken", errors);
        }

        [Fact]
        public void AScriptWhoseWebRequestCallbackFailsTakesItsErrorRoute()
        {
            var scripts = System.IO.Path.Combine(Environment.CurrentDirectory, "Scripts");
            System.IO.Directory.CreateDirectory(scripts);
            // Requests the IVR's own status/scriptErr route. On success, the callback calls an
            // undefined function, so the error happens inside the callback and must lead to the
            // failed node.
            System.IO.File.WriteAllText(System.IO.Path.Combine(scripts, "web.js"),
                "ivr.SetScriptAsync();\n" +
                "ivr.CreateWebRequest('" + ivr.BaseUrl + "status/scriptErr', 1000, 3000, true).Get(function (err, resp) {\n" +
                "  if (!err) webCallbackFails();\n" +
                "  ivr.SetScriptSuccess();\n" +
                "});");
            var uri = ivr.CallsUri("web");
            ivr.AddIvr("web", new[]
            {
                Node("answer", "Accept", new { NextId = Str("web") }),
                Node("web", "Script", new { ScriptFile = Str("web.js"), NextId = Str("ok"), ErrorNextId = Str("failed") }),
                Node("ok", "Disconnect", new { }),
                Node("failed", "Disconnect", new { }),
            }, uri);

            using (var caller = new Caller("sip:vera@far.test"))
            {
                caller.Call(uri);
                caller.WaitForEvent("IvrStartNode", "NodeName=failed");
            }
            // The callback's error is listed along with the other script errors.
            Assert.Contains("webCallbackFails", ivr.Ok("GET", "status/scriptErr").ToString());
        }

        [Fact]
        public void AScriptNodeWithNoDebuggerPortOpensNoDebugger()
        {
            var scripts = System.IO.Path.Combine(Environment.CurrentDirectory, "Scripts");
            System.IO.Directory.CreateDirectory(scripts);
            // The V8 debugger answers on port 9222 when it is turned on without a port.
            System.IO.File.WriteAllText(System.IO.Path.Combine(scripts, "debugger.js"),
                "ivr.SetScriptAsync();\n" +
                "ivr.CreateWebRequest('http://127.0.0.1:9222/json/list', 5000, 10000, true).Get(function (err, resp) {\n" +
                "  if (!err) debuggerListens();\n" +
                "  ivr.SetScriptSuccess();\n" +
                "});");
            var uri = ivr.CallsUri("debugger");
            ivr.AddIvr("debugger", new[]
            {
                Node("answer", "Accept", new { NextId = Str("script") }),
                Node("script", "Script", new { ScriptFile = Str("debugger.js"), NextId = Str("closed"), ErrorNextId = Str("listening") }),
                Node("closed", "Disconnect", new { }),
                Node("listening", "Disconnect", new { }),
            }, uri);

            using (var caller = new Caller("sip:walt@far.test"))
            {
                caller.Call(uri);
                caller.WaitForEvent("IvrStartNode", "NodeName=closed");
            }
        }

        /// <summary>
        /// Publishes a single PresenceState for the agent synchronously.
        /// </summary>
        static void Publish(Caller agent, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability availability)
        {
            var presence = agent.Endpoint.LocalOwnerPresence;
            presence.EndPublishPresence(presence.BeginPublishPresence(new Microsoft.Rtc.Collaboration.Presence.PresenceCategory[] {
                new Microsoft.Rtc.Collaboration.Presence.PresenceState(availability) }, null, null));
        }

        [Fact]
        public void AQueueOffersItsCallsToAgentsByPresenceInParallelAndOverflowsToAnotherQueue()
        {
            var uri = ivr.CallsUri("sales");
            // These agents have IgnorePresence false, so their published presence decides whether
            // they are offered calls.
            long AgentId(string sip) => (long)ivr.Ok("POST", "agents", new { Agents = new[] {
                new { SipUri = sip, DisplayName = sip, AgentData = new { IgnorePresence = false } } } })["IdList"][0];
            long Group(string name, string routing, params long[] agents)
            {
                var id = (long)ivr.Ok("POST", "groups", new { Groups = new[] { new { Name = name, AlertTime = 10, RoutingMethod = routing, GroupData = new { } } } })["IdList"][0];
                // Agents receive priorities 1, 2, … in the order they are given.
                ivr.Ok("POST", "group2agents/" + id, new { AgentsIdsAndPriorities = agents.Select((a, i) => new { AgentId = a, Priority = i + 1 }).ToArray() });
                return id;
            }
            long Queue(string name, long group, object data)
            {
                var id = (long)ivr.Ok("POST", "queues", new { Queues = new[] { new { Name = name, QueueData = data } } })["IdList"][0];
                ivr.Ok("POST", "queue2groups/" + id, new { GroupsIdsAndPriorities = new[] { new { GroupId = group, Priority = 1 } } });
                return id;
            }
            var backupQueue = Queue("sales-backup", Group("backup-team", "serial", AgentId("sip:nora@agents.test")), new { });
            // The sales queue uses a parallel group of lena and mike. The queue time-out is on
            // with a period of 10, and its OtherQueue action names the backup queue served by
            // nora.
            var salesQueue = Queue("sales", Group("sales-team", "parallel", AgentId("sip:lena@agents.test"), AgentId("sip:mike@agents.test")),
                new { IsEnabledTimeOutPeriod = true, TimeOutPeriod = 10, TimeOutPeriodAction = "OtherQueue", TimeOutQueueId = backupQueue });
            ivr.Ok("POST", "workflows", new { WorkFlows = new[] { new { Name = "sales-wf", WorkFlowData = new {
                QueueId = salesQueue, Language = "en-US",
                WelcomePrompt = new { IsEnabled = false }, HolidaysPrompt = new { IsEnabled = false }, BuisnessHoursPrompt = new { IsEnabled = false } } } } });
            ivr.AddIvr("sales", new[]
            {
                Node("answer", "Accept", new { NextId = Str("queue") }),
                Node("queue", "Rgs", new { RgsWorkflowDbName = Str("sales-wf") }),
            }, uri);

            var heard = new System.Collections.Concurrent.ConcurrentQueue<string>();
            var nora = new System.Collections.Concurrent.ConcurrentQueue<string>();
            using (var lena = Agent("sip:lena@agents.test", heard))
            using (var mike = Agent("sip:mike@agents.test", heard))
            using (var backup = Agent("sip:nora@agents.test", nora))
            using (var caller = new Caller("sip:olga@far.test"))
            {
                Publish(lena, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Online);
                Publish(mike, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Online);
                Publish(backup, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Online);
                var call = caller.Call(uri);
                // A single AcdTryCallAgents event names both agents, which shows they are offered
                // the call at once.
                caller.WaitForEvent("AcdTryCallAgents", "sip:lena@agents.test", "sip:mike@agents.test");
                caller.WaitForEvent("AcdAgentCallStart");
                Caller.WaitFor(() => caller.Current != call && caller.Current.State == CallState.Established, "caller bridged to an agent");
                caller.Current.EndTerminate(caller.Current.BeginTerminate(null, null));
                caller.WaitForEvent("AcdAgentCallEnd");

                // Nobody of the sales team is available: after the queue time the call goes to the other queue.
                Publish(lena, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Away);
                // lena is away and mike busy, while nora stays online in the backup queue.
                Publish(mike, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Busy);
                // Empties the event queue so the wait below matches only the second call.
                while (caller.Events.TryDequeue(out _)) { }
                call = caller.Call(uri);
                // The second call must be added to the backup queue and reach nora.
                caller.WaitForEvent("AcdAddToQueue", "QueueName=sales-backup");
                Caller.WaitFor(() => nora.Contains("call from sip:olga@far.test"), "overflow call at the other queue's agent");
            }
        }
}
}

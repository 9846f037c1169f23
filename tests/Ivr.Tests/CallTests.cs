using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Xunit;

namespace Ivr.Tests
{
    /// <summary>Calls offered through the UCMA stand-in run through the IVR tree.</summary>
    [Collection("ivr")]
    public class CallTests
    {
        readonly IvrApp ivr;

        public CallTests(IvrApp ivr)
        {
            this.ivr = ivr;
        }

        static object Str(string value) => new { ValueType = "StringVal", StringVal = value };
        static object List(params string[] values) => new { ValueType = "StringList", StringList = values };
        static object Int(int value) => new { ValueType = "IntVal", IntVal = value };

        static object Node(string id, string action, object config) => new { Id = id, Name = id, Action = action, Config = config };

        [Fact]
        public void AMenuFollowsTheKeyPressedAnInvalidKeyAndATimeout()
        {
            var uri = ivr.CallsUri("menu");
            var choices = new Dictionary<string, object>
            {
                ["1"] = new Dictionary<string, object> { ["NextId"] = Str("one") },
                ["2"] = new Dictionary<string, object> { ["NextId"] = Str("two") },
            };
            ivr.AddIvr("menu", new[]
            {
                Node("answer", "Accept", new { NextId = Str("menu") }),
                Node("menu", "Menu", new Dictionary<string, object>
                {
                    ["MainPrompt"] = List(":direct-text:Press one or two"),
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
                    caller.WaitForEvent("DtmfStartRecognize");
                    if (keys.Length > 0)
                    {
                        Caller.Press(call, keys.Substring(0, 1));
                    }
                    if (keys.Length > 1)
                    {
                        caller.WaitForEvent("MenuNoRecognitionRetry");
                        Caller.WaitFor(() => caller.Events.Count(e => e.StartsWith("DtmfStartRecognize")) == 2, "second recognition");
                        Caller.Press(call, keys.Substring(1));
                    }
                    caller.WaitForEvent("IvrStartNode", "NodeName=" + branch);
                    if (branch == "two") caller.WaitForEvent("MenuResult", "RecognizeResultText=2");
                    Caller.WaitFor(() => call.State == CallState.Terminated, "hang-up");
                    while (caller.Events.TryDequeue(out _)) { }
                }
            }
        }
    }
}

/*
 * Declares a static class whose only member is an NLog logger obtained for the current class name.
 */
using Ivr.Acd;
using Ivr.DbServices;
using Ivr.Platform;
using Ivr.ProgressEvent;
using Ivr.Scripting;
using Ivr.Util;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.Rtc.Signaling;
using Newtonsoft.Json;
using NLog;
using ServiceStack.Common.Extensions;
using Ivr.Common;

namespace Ivr.Scripting
{
    static class ScriptHelper
    {
        static Logger log = LogManager.GetCurrentClassLogger();
    }  // class end
}

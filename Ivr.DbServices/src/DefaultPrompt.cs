/*
 * Supplies fallback prompt texts keyed by prompt name. They cover unrecognized input and silence,
 * and each has a shorter escalated variant.
 */
using System.Collections.Generic;

namespace Ivr.DbServices
{
    class DefaultPrompt
    {
        public static Dictionary<string,string> DefaultPrompts = new Dictionary<string,string>()
        {
            { "NotRecognized", "This input is not allowed. Please try again."},
            { "EscalatedNotRecognized", "Sorry, input is not allowed."},
            { "SilencePrompt", "I didn't hear anything. Are you there?"},
            { "SilenceEscalatedPrompt", "Sorry. I don't hear anything"},
        };
    }
}

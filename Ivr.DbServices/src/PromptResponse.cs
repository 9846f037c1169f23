/*
 * Describes a prompt as a file path or a text, plus its type.
 */
using Ivr.ServiceModel.Types;
using System;

namespace Ivr.DbServices
{
    public class PromptResponse
    {
        public string PathOrText { get; set; }
        public PType Type { get; set; }
    }
}

/*
 * Shared names: four default prompt names that match IvrGlobalConfig's prompt defaults, plus the
 * scripts directory name.
 */
namespace Ivr.Common.IvrConfig
{
    public class IvrConsts
    {
        public const string SilencePromptName = "SilencePrompt";
        public const string SilenceEscalatedPromptName = "SilenceEscalatedPrompt";
        public const string NotRecognizedName = "NotRecognized";
        public const string EscalatedNotRecognizedName = "EscalatedNotRecognized";
        public const string ScriptsDir = "Scripts";
    }
}

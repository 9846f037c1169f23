/*
 * Defines reserved next-id strings, each wrapped in double tildes, that a menu choice can name in
 * place of a menu id. A table gives each one a display name and a description. The table is keyed
 * by the same constants, so looking up any of them returns its metadata.
 */
using System.Collections.Generic;

namespace Ivr.Common.IvrConfig
{
    public static class MenuVirtualNextId
    {
        public const string AutoTransferNextId = @"~~auto-transfer~~";
        public const string AutoTransferAndFailReturnNextId = @"~~auto-transfer-and-fail-return~~";
        public const string AutoAcdNextId = @"~~auto-acd~~";
        public const string AutoPlayPromptAndDisconnect = @"~~auto-play-prompt-and-disconnect~~";
        public const string AutoPlayPromptAndReturn = @"~~auto-play-prompt-and-return~~";

        /// <summary>
        /// Holds exactly five entries, one per constant above. It is a shared, mutable static
        /// field, so any change to it is seen by every reader in the process.
        /// </summary>
        public static Dictionary<string, MenuVirtualNextIdMetadata> MenuVirtualNextIds = new Dictionary<string, MenuVirtualNextIdMetadata>()
        {
            {AutoTransferNextId, new MenuVirtualNextIdMetadata("Auto transfer", "Transfer call to destination defined in menu choice value")},
            {AutoTransferAndFailReturnNextId, new MenuVirtualNextIdMetadata("Auto transfer and fail return", "Transfer call to destination defined in menu choice value. If transfer fails then flow returns to menu")},
            {AutoAcdNextId, new MenuVirtualNextIdMetadata("Auto ACD", "Transfer call to ACD defined in menu choice value")},
            {AutoPlayPromptAndDisconnect, new MenuVirtualNextIdMetadata("Auto play prompt and disconnect", "Play a prompt defined in menu choice value and disconnect call")},
            {AutoPlayPromptAndReturn, new MenuVirtualNextIdMetadata("Auto play prompt and return", "Play a prompt defined in menu choice value and return to menu")},
        };
    }

    /// <summary>
    /// Pairs a display name with a description; both are set only by the constructor and exposed
    /// read-only.
    /// </summary>
    public class MenuVirtualNextIdMetadata
    {
        private string _friendlyName;
        private string _description;

        public string FriendlyName
        {
            get { return _friendlyName; }
        }

        public string Description
        {
            get { return _description; }
        }

        public MenuVirtualNextIdMetadata(string friendlyName, string description)
        {
            _friendlyName = friendlyName;
            _description = description;
        }
    }
}

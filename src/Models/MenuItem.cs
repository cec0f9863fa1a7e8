/*
 * Plain data holders: MenuItem describes one menu entry with its registry or file location, state
 * flags, free-form attributes and nested items. SceneScanResult groups the items of one scene with
 * their counts. CxMenuException adds an error code to the message.
 */
using System.Collections.Generic;

namespace CxMenuCli.Models
{
    public class MenuItem
    {
        public string Id;
        public string Type;
        public string Scene;
        public string Name;
        public string DisplayName;
        public string Command;
        public bool Enabled;
        public string RegPath;
        public string Source;
        public bool IsThirdParty;
        public bool IsSystem;
        public string IconLocation;
        public string ItemFilePath;
        public string Guid;
        public string SubCommands;
        /// <summary>
        /// Starts as an empty dictionary so callers can add keys without a null check. Scanners may
        /// replace it with their own dictionary.
        /// </summary>
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        public List<MenuItem> SubItems = new List<MenuItem>();
    }

    public class SceneScanResult
    {
        public string Scene;
        public int TotalCount;
        public int EnabledCount;
        public int DisabledCount;
        public List<MenuItem> Items = new List<MenuItem>();
    }

    public class CxMenuException : System.InvalidOperationException
    {
        public CxMenuErrorCode Code { get; }

        public CxMenuException(CxMenuErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }
    }
}

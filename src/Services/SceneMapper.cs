using System.Collections.Generic;

namespace CxMenuCli.Services
{
    /// <summary>
    /// Maps logical "scene" names to their registry shell key paths.
    /// A scene corresponds to a Windows context-menu trigger point (e.g., right-click file).
    /// </summary>
    public static class SceneMapper
    {
        /// <summary>
        /// Standard shell scene map: right-click context menus use SHELL\XXX paths.
        /// </summary>
        public static readonly IDictionary<string, string> ShellScenes = new Dictionary<string, string>
        {
            { "file", @"*\shell" },
            { "folder", @"Folder\shell" },
            { "directory", @"Directory\shell" },
            { "background", @"Directory\Background\shell" },
            { "desktop", @"DesktopBackground\shell" },
            { "drive", @"Drive\shell" },
            { "allobjects", @"AllFilesystemObjects\shell" },
            { "computer", @"CLSID\{20D04FE0-3AEA-1069-A2D8-08002B30309D}\shell" },
            { "recyclebin", @"CLSID\{645FF040-5081-101B-9F08-00AA002F954E}\shell" },
            { "library", @"LibraryFolder\shell" },
            { "exefile", @"SystemFileAssociations\.exe\shell" },
            { "unknown", @"Unknown\shell" },
            { "lnkfile", @"lnkfile\shell" },
        };

        /// <summary>
        /// Shellex context menu handlers map: context menu extensions use SHELLEX\ContextMenuHandlers paths.
        /// </summary>
        public static readonly IDictionary<string, string> ShellExScenes = new Dictionary<string, string>
        {
            { "file", @"*\shellex\ContextMenuHandlers" },
            { "folder", @"Folder\shellex\ContextMenuHandlers" },
            { "directory", @"Directory\shellex\ContextMenuHandlers" },
            { "background", @"Directory\Background\shellex\ContextMenuHandlers" },
            { "desktop", @"DesktopBackground\shellex\ContextMenuHandlers" },
            { "drive", @"Drive\shellex\ContextMenuHandlers" },
            { "allobjects", @"AllFilesystemObjects\shellex\ContextMenuHandlers" },
            { "computer", @"CLSID\{20D04FE0-3AEA-1069-A2D8-08002B30309D}\shellex\ContextMenuHandlers" },
            { "recyclebin", @"CLSID\{645FF040-5081-101B-9F08-00AA002F954E}\shellex\ContextMenuHandlers" },
            { "library", @"LibraryFolder\shellex\ContextMenuHandlers" },
            { "exefile", @"SystemFileAssociations\.exe\shellex\ContextMenuHandlers" },
            { "unknown", @"Unknown\shellex\ContextMenuHandlers" },
            { "lnkfile", @"lnkfile\shellex\ContextMenuHandlers" },
        };

        /// <summary>
        /// Other standalone scenes (non-file-based context menus).
        /// </summary>
        public static readonly string[] StandaloneScenes = new[]
        {
            "sendto",
            "winx",
            "shellnew",
            "openwith",
            "guidblocked",
            "ie",
            "enhancemenus",
            "detailededit",
        };

        /// <summary>
        /// All supported scene names (shell + standalone).
        /// </summary>
        public static readonly string[] AllScenes = BuildAllScenes();

        /// <summary>
        /// Shell scene names first, then standalone; ShellExScenes adds no names of its own.
        /// </summary>
        private static string[] BuildAllScenes()
        {
            var result = new List<string>(ShellScenes.Keys);
            result.AddRange(StandaloneScenes);
            return result.ToArray();
        }
    }
}

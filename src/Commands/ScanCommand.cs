/*
 * Turns a scene name into menu items and counts, then into JSON. Run picks one scene or walks
 * SceneMapper.AllScenes, ScanScene fills in the enabled and disabled counts, and ScanItems sends
 * the scene to its dedicated scanner or, for a registry shell scene, to ShellScanner. Formatter
 * decides the JSON shape, and the front-end form wins over brief when both flags are set.
 */
using System.Collections.Generic;
using CxMenuCli.Models;
using CxMenuCli.Services;

namespace CxMenuCli.Commands
{
    public static class ScanCommand
    {
        /// <summary>
        /// Scans one scene, or every scene in SceneMapper.AllScenes for "all", and formats the
        /// result in full, brief or front-end form. An unknown scene throws UnknownScene.
        /// </summary>
        public static string Run(string scene, bool brief, bool frontend, string scanCommand)
        {
            if (scene == "all")
            {
                var results = new List<SceneScanResult>();
                foreach (var name in SceneMapper.AllScenes)
                    results.Add(ScanScene(name));
                // The command name is passed through so the output can echo it, the same way as in
                // the single-scene branch below.
                return frontend ? Formatter.ToFrontendJson(results, scanCommand) : Formatter.ToJson(results, brief, scanCommand);
            }

            var result = ScanScene(scene);
            return frontend ? Formatter.ToFrontendJson(result, scanCommand) : Formatter.ToJson(result, brief, scanCommand);
        }

        /// <summary>
        /// The counts cover top-level items only; sub-items are not counted.
        /// </summary>
        private static SceneScanResult ScanScene(string scene)
        {
            var result = new SceneScanResult { Scene = scene, Items = ScanItems(scene) };
            result.TotalCount = result.Items.Count;
            foreach (var item in result.Items)
            {
                // EnabledCount starts at the int default 0 and only counts up here.
                if (item.Enabled) result.EnabledCount++;
            }
            // Example: 5 items with 3 enabled give a TotalCount of 5, an EnabledCount of 3 and a
            // DisabledCount of 2.
            result.DisabledCount = result.TotalCount - result.EnabledCount;
            return result;
        }

        private static List<MenuItem> ScanItems(string scene)
        {
            switch (scene)
            {
                case "sendto": return SendToScanner.Scan();
                case "winx": return WinXScanner.Scan();
                case "shellnew": return ShellNewScanner.Scan();
                case "openwith": return OpenWithScanner.Scan();
                case "guidblocked": return GuidBlockedScanner.Scan();
                case "ie": return IEScanner.Scan();
                case "enhancemenus": return EnhanceMenusScanner.Scan();
                case "detailededit": return DetailedEditScanner.Scan();
                default:
                    // The dedicated scenes are matched first, so only the remaining names are
                    // looked up among the shell scenes. Anything else throws, and Program turns
                    // that into exit code 3 in the tests.
                    if (SceneMapper.ShellScenes.ContainsKey(scene))
                        return ShellScanner.Scan(scene);
                    throw new CxMenuException(CxMenuErrorCode.UnknownScene, "未知的场景: " + scene);
            }
        }
    }
}

/*
 * Lists shell extensions blocked through the Blocked key, first under HKLM and then under HKCU, as
 * disabled MenuItem records. Scan shares one case-insensitive set of value names across both
 * hives, so a name blocked in both places is reported once, with the HKLM path. Value names that
 * parse as GUIDs get a display name and a handler file resolved through ClsidResolver.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using CxMenuCli.Models;

namespace CxMenuCli.Services
{
    /// <summary>
    /// GUID Blocked 扫描：Shell Extensions\Blocked 下被阻止的 Shell 扩展处理程序
    /// </summary>
    public static class GuidBlockedScanner
    {
        private static readonly string BlockedSubPath =
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Shell Extensions\\Blocked";

        public static List<MenuItem> Scan()
        {
            var items = new List<MenuItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // HKLM\SOFTWARE\...
            ScanBlockedPath(RegistryHelper.OpenLocalMachine(BlockedSubPath), "HKLM", seen, items);
            // HKCU\SOFTWARE\...
            ScanBlockedPath(RegistryHelper.OpenCurrentUser(BlockedSubPath), "HKCU", seen, items);

            return items;
        }

        private static void ScanBlockedPath(RegistryKey key, string hive, HashSet<string> seen, List<MenuItem> items)
        {
            // The method owns the key it is given and disposes it. A null key, from a missing
            // Blocked path, just produces nothing.
            using (key)
            {
                if (key == null) return;

                foreach (var valueName in key.GetValueNames())
                {
                    // Skips the unnamed default value and any names already seen in the other
                    // hive.
                    if (string.IsNullOrEmpty(valueName) || !seen.Add(valueName)) continue;

                    var raw = valueName.TrimStart('{').TrimEnd('}');
                    Guid guid;
                    string name = valueName;
                    string filePath = null;

                    // Braces are trimmed before parsing and restored by ToString("B"), which gives
                    // the braced lowercase form whatever case the value name used. Names that are
                    // not GUIDs keep the raw name and get no file path.
                    if (Guid.TryParse(raw, out guid))
                    {
                        var clsid = guid.ToString("B");
                        // When no display name is found, the value name itself goes through
                        // indirect-string resolution.
                        name = ClsidResolver.ResolveDisplayName(clsid) ?? name;
                        name = IndirectStringResolver.Resolve(name);
                        filePath = ClsidResolver.ResolveExecutablePath(clsid);
                    }

                    string source;
                    bool isThirdParty, isSystem;
                    SourceClassifier.Classify(filePath, out source, out isThirdParty, out isSystem);

                    items.Add(new MenuItem
                    {
                        Id = $"guidblocked::{valueName}",
                        Type = "guidblocked",
                        Scene = "guidblocked",
                        Name = name,
                        Command = null,
                        Enabled = false, // 出现在 Blocked 即代表被禁用
                        RegPath = $"{hive}\\{BlockedSubPath}\\{valueName}",
                        Source = source,
                        IsThirdParty = isThirdParty,
                        IsSystem = isSystem,
                        Guid = valueName,
                        ItemFilePath = filePath,
                    });
                }
            }
        }
    }
}

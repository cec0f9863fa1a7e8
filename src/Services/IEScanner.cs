/*
 * Lists Internet Explorer menu extensions under HKCU, reading the MenuExt key for enabled entries
 * and the -MenuExt key for disabled ones. Each subkey with a non-empty default value becomes a
 * MenuItem. The item's name is the subkey name and its command is that default value. A shared set
 * makes the first occurrence of a name win across both keys.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using CxMenuCli.Models;

namespace CxMenuCli.Services
{
    /// <summary>
    /// IE 工具栏 / 扩展菜单扫描：Internet Explorer\MenuExt 和 -MenuExt
    /// </summary>
    public static class IEScanner
    {
        private static readonly string IERootPath = "SOFTWARE\\Microsoft\\Internet Explorer";
        /// <summary>
        /// Order matters: MenuExt is scanned first, so an entry present in both keys is reported as
        /// enabled.
        /// </summary>
        private static readonly string[] MenuParts = { "MenuExt", "-MenuExt" };

        public static List<MenuItem> Scan()
        {
            var items = new List<MenuItem>();
            // 去重：同名项保留第一个
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var part in MenuParts)
            {
                var path = IERootPath + "\\" + part;
                using (var key = RegistryHelper.OpenCurrentUser(path))
                {
                    if (key == null) continue;
                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        var enabled = part == "MenuExt";
                        // 同名已见过则跳过（MenuExt 先于 -MenuExt 扫描，有效项优先）
                        if (!seen.Add(subKeyName)) continue;
                        // The name is recorded before the default value is checked. A MenuExt
                        // subkey with an empty default value therefore also hides a same-named
                        // -MenuExt entry.
                        using (var subKey = key.OpenSubKey(subKeyName))
                        {
                            if (subKey == null) continue;
                            var defValue = RegistryHelper.GetStringValue(subKey, null);
                            if (string.IsNullOrEmpty(defValue)) continue;

                            // The path extracted from the default value drives source
                            // classification and becomes ItemFilePath. No icon is set.
                            var targetPath = SourceClassifier.ExtractExecutablePath(defValue);

                            string source;
                            bool isThirdParty, isSystem;
                            SourceClassifier.Classify(targetPath, out source, out isThirdParty, out isSystem);

                            items.Add(new MenuItem
                            {
                                Id = $"ie::{subKeyName}",
                                Type = "ie",
                                Scene = "ie",
                                Name = subKeyName,
                                Command = defValue,
                                Enabled = enabled,
                                RegPath = "HKEY_CURRENT_USER\\" + path + "\\" + subKeyName,
                                Source = source,
                                IsThirdParty = isThirdParty,
                                IsSystem = isSystem,
                                ItemFilePath = targetPath,
                            });
                        }
                    }
                }
            }

            return items;
        }
    }
}

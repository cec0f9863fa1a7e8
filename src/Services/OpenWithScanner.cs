/*
 * Lists the verbs registered for applications under HKEY_CLASSES_ROOT\Applications as Open With
 * menu items. For each application key whose name contains a dot, every shell verb with a command
 * subkey holding a non-empty default value becomes one MenuItem. Enablement is per application: a
 * NoOpenWith value on the application key disables all of its verbs. Names come from a fallback
 * chain: the executable's file description, then the FriendlyAppName, then the verb text, then the
 * key name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using CxMenuCli.Models;

namespace CxMenuCli.Services
{
    /// <summary>
    /// OpenWith 扫描：HKCR\Applications 下各应用程序 shell 子键中的命令。
    /// </summary>
    public static class OpenWithScanner
    {
        /// <summary>
        /// 启用/禁用判定：只看 NoOpenWith 值——存在即禁用。
        /// </summary>
        public static List<MenuItem> Scan()
        {
            var items = new List<MenuItem>();

            using (var appsKey = RegistryHelper.OpenClassesRoot("Applications"))
            {
                if (appsKey == null) return items;

                foreach (var appKeyName in appsKey.GetSubKeyNames())
                {
                    // Skips names without a dot; a key such as notepad.exe is scanned.
                    if (!appKeyName.Contains(".")) continue;

                    using (var appKey = appsKey.OpenSubKey(appKeyName))
                    {
                        if (appKey == null) continue;

                        var friendlyAppName = RegistryHelper.GetStringValue(appKey, "FriendlyAppName");
                        friendlyAppName = IndirectStringResolver.Resolve(friendlyAppName);

                        // Only the value's presence counts, whatever its type or content.
                        var noOpenWith = appKey.GetValue("NoOpenWith") != null;

                        using (var shellKey = appKey.OpenSubKey("shell"))
                        {
                            // Applications without a shell subkey contribute nothing, since their
                            // verbs are the only source of items.
                            if (shellKey == null) continue;

                            foreach (var openWithKeyName in shellKey.GetSubKeyNames())
                            {
                                using (var openWithKey = shellKey.OpenSubKey(openWithKeyName))
                                {
                                    if (openWithKey == null) continue;

                                    using (var cmdKey = openWithKey.OpenSubKey("command"))
                                    {
                                        if (cmdKey == null) continue;

                                        var commandValue = RegistryHelper.GetStringValue(cmdKey, null);
                                        // Skips verbs whose command default value is missing or
                                        // empty.
                                        if (string.IsNullOrEmpty(commandValue)) continue;

                                        var targetPath = SourceClassifier.ExtractExecutablePath(commandValue);

                                        // Verb text is MUIVerb, or else the verb key's default
                                        // value. It is used only as a late name fallback.
                                        var menuText = RegistryHelper.GetStringValue(openWithKey, "MUIVerb");
                                        if (string.IsNullOrEmpty(menuText))
                                            menuText = RegistryHelper.GetStringValue(openWithKey, null);

                                        var resolvedMenuText = IndirectStringResolver.Resolve(menuText);

                                        string resolvedName = null;
                                        // The file description is read only for an existing file.
                                        // Any error from reading version info is swallowed, and
                                        // the next fallback is used.
                                        if (!string.IsNullOrEmpty(targetPath) && File.Exists(targetPath))
                                        {
                                            try
                                            {
                                                var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(targetPath);
                                                if (!string.IsNullOrEmpty(vi.FileDescription))
                                                    resolvedName = vi.FileDescription;
                                            }
                                            catch { }
                                        }

                                        if (string.IsNullOrEmpty(resolvedName))
                                            resolvedName = friendlyAppName;
                                        // Example: an executable with no FileDescription and no
                                        // FriendlyAppName, under verb text "Edit", gets the name
                                        // Edit. With no verb text either, it gets the key name,
                                        // such as notepad.exe.
                                        if (string.IsNullOrEmpty(resolvedName))
                                            resolvedName = !string.IsNullOrEmpty(resolvedMenuText) ? resolvedMenuText : appKeyName;

                                        string source;
                                        bool isThirdParty, isSystem;
                                        SourceClassifier.Classify(targetPath, out source, out isThirdParty, out isSystem);

                                        // The Id joins the application and verb key names. RegPath
                                        // points at the command subkey, and the icon is index 0 of
                                        // the extracted executable.
                                        items.Add(new MenuItem
                                        {
                                            Id = $"openwith::{appKeyName}.{openWithKeyName}",
                                            Type = "openwith",
                                            Scene = "openwith",
                                            Name = resolvedName,
                                            Command = commandValue,
                                            Enabled = !noOpenWith,
                                            RegPath = $"HKEY_CLASSES_ROOT\\Applications\\{appKeyName}\\shell\\{openWithKeyName}\\command",
                                            Source = source,
                                            IsThirdParty = isThirdParty,
                                            IsSystem = isSystem,
                                            IconLocation = string.IsNullOrEmpty(targetPath) ? null : targetPath + ",0",
                                            ItemFilePath = targetPath,
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return items;
        }
    }
}

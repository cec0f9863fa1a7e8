/*
 * Builds at most one New-menu item per file extension, and one for the Folder key, from the
 * ShellNew or -ShellNew keys under HKEY_CLASSES_ROOT. The ShellNew key is looked up directly under
 * the candidate key and, failing that, under a subkey named after its ProgId. It counts only if it
 * has one of the effect values or a command subkey with a non-empty default value. ShellNew is
 * handled before -ShellNew. When both qualify, the enabled item is kept but marked disabled and
 * repointed at the -ShellNew key. Target path, icon and display name each go through fallback
 * chains that end at the ProgId's own keys or at the extension name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using CxMenuCli.Models;

namespace CxMenuCli.Services
{
    /// <summary>
    /// ShellNew 扫描：HKCR 下所有文件扩展名，找含 ShellNew（有效）或 -ShellNew（禁用）
    /// 且带 NullFile / Data / FileName / Directory / Command 等 effective value（或 command 子键）的键。
    /// </summary>
    public static class ShellNewScanner
    {
        /// <summary>
        /// Any one of these values, of any type, is enough to make a ShellNew key effective.
        /// </summary>
        private static readonly string[] EffectValueNames = { "NullFile", "Data", "FileName", "Directory", "Command" };
        /// <summary>
        /// The merge at the end of the loop relies on this order: the enabled key must be seen
        /// before the disabled one.
        /// </summary>
        private static readonly string[] ShellNewFolders = { "ShellNew", "-ShellNew" };

        public static List<MenuItem> Scan()
        {
            // key: extension -> MenuItem
            var collected = new Dictionary<string, MenuItem>(StringComparer.OrdinalIgnoreCase);

            using (var hkcr = Registry.ClassesRoot)
            {
                foreach (var extKeyName in hkcr.GetSubKeyNames())
                {
                    // Only names starting with a dot, plus Folder, are examined, so ProgId and
                    // CLSID keys are skipped.
                    if (!extKeyName.StartsWith(".") &&
                        !extKeyName.Equals("Folder", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string progId;
                    using (var extKey = hkcr.OpenSubKey(extKeyName, false))
                    {
                        if (extKey == null) continue;
                        // The extension's default value is its ProgId; for example, .txt often has
                        // txtfile. It may be null or empty.
                        progId = RegistryHelper.GetStringValue(extKey, null);
                    }

                    MenuItem found = null;

                    foreach (var folder in ShellNewFolders)
                    {
                        var regPath = $"{extKeyName}\\{folder}";
                        // This fallback looks for ShellNew nested under the extension key, e.g.
                        // .txt\txtfile\ShellNew, not under the top-level ProgId key.
                        var progIdPath = string.IsNullOrEmpty(progId)
                            ? null
                            : $"{extKeyName}\\{progId}\\{folder}";

                        var effectivePath = regPath;
                        var shellNewKey = hkcr.OpenSubKey(regPath, false);
                        // effectivePath follows whichever key was actually opened, so RegPath
                        // reports the nested location when the fallback was used.
                        if (shellNewKey == null && progIdPath != null)
                        {
                            shellNewKey = hkcr.OpenSubKey(progIdPath, false);
                            effectivePath = progIdPath;
                        }
                        using (shellNewKey)
                        {
                            if (shellNewKey == null) continue;

                            // 检查是否有 effective values
                            var hasEffect = false;
                            foreach (var valueName in EffectValueNames)
                            {
                                if (shellNewKey.GetValue(valueName) != null)
                                {
                                    hasEffect = true;
                                    break;
                                }
                            }

                            // 检查是否有 command 子键
                            var hasCommand = false;
                            using (var cmdKey = shellNewKey.OpenSubKey("command", false))
                            {
                                if (cmdKey != null)
                                {
                                    hasCommand = !string.IsNullOrEmpty(
                                        RegistryHelper.GetStringValue(cmdKey, null));
                                }
                            }

                            // A key with neither effect values nor a command is ignored. For
                            // -ShellNew this leaves an earlier ShellNew result untouched.
                            if (!hasEffect && !hasCommand) continue;

                            var menuText = RegistryHelper.GetStringValue(shellNewKey, "MenuText");
                            var itemName = RegistryHelper.GetStringValue(shellNewKey, "ItemName");
                            var iconPath = RegistryHelper.GetStringValue(shellNewKey, "IconPath");

                            // 命令
                            var command = RegistryHelper.GetStringValue(shellNewKey, "Command");
                            // A Command value takes precedence over the command subkey's default
                            // value.
                            if (string.IsNullOrEmpty(command))
                            {
                                using (var cmdKey = shellNewKey.OpenSubKey("command", false))
                                {
                                    if (cmdKey != null)
                                        command = RegistryHelper.GetStringValue(cmdKey, null);
                                }
                            }

                            var isEnabled = folder == "ShellNew";

                            // 提取目标文件路径
                            var targetPath = SourceClassifier.ExtractExecutablePath(command);

                            // Target path order: the executable in the command, then the file
                            // behind an indirect ItemName, then an indirect MenuText, then
                            // IconPath. Each later source is tried only while the target is still
                            // empty.
                            if (string.IsNullOrEmpty(targetPath) && !string.IsNullOrEmpty(itemName)
                                && itemName.StartsWith("@"))
                            {
                                targetPath = SourceClassifier.ExtractIndirectStringPath(itemName);
                            }
                            if (string.IsNullOrEmpty(targetPath) && !string.IsNullOrEmpty(menuText)
                                && menuText.StartsWith("@"))
                            {
                                targetPath = SourceClassifier.ExtractIndirectStringPath(menuText);
                            }

                            // IconPath 也可能是文件路径
                            if (string.IsNullOrEmpty(targetPath) && !string.IsNullOrEmpty(iconPath))
                            {
                                // IconPath is passed on without checking for a leading @, unlike
                                // ItemName and MenuText.
                                targetPath = SourceClassifier.ExtractIndirectStringPath(iconPath);
                            }

                            // 目标文件可能是短名（如 NOTEPAD~1.EXE），需转换为长路径
                            var resolvedTarget = SourceClassifier.ResolveFilePath(targetPath);
                            // A failed resolution keeps the unresolved path rather than clearing
                            // it.
                            if (!string.IsNullOrEmpty(resolvedTarget))
                                targetPath = resolvedTarget;

                            // 当 IconPath 和 command 都没有文件路径时，
                            // 尝试从 ProgId 的 shell\open\command 获取关联程序路径
                            if ((string.IsNullOrEmpty(targetPath) || !File.Exists(targetPath))
                                && !string.IsNullOrEmpty(progId))
                            {
                                // Here the top-level ProgId key is read, e.g.
                                // HKCR\txtfile\shell\open\command. Its path replaces a target that
                                // is empty or names no existing file.
                                using (var progCmdKey = hkcr.OpenSubKey(
                                    $"{progId}\\shell\\open\\command", false))
                                {
                                    if (progCmdKey != null)
                                    {
                                        var progCmdValue = RegistryHelper.GetStringValue(progCmdKey, null);
                                        var progExePath = SourceClassifier.ExtractExecutablePath(progCmdValue);
                                        // A command that yields no path keeps the target found so far.
                                        if (!string.IsNullOrEmpty(progExePath))
                                            targetPath = SourceClassifier.ResolveFilePath(progExePath) ?? progExePath;
                                    }
                                }
                            }

                            // IconPath 为空时：尝试从 ProgId 的 DefaultIcon 获取图标路径
                            if (string.IsNullOrEmpty(iconPath) && !string.IsNullOrEmpty(progId))
                            {
                                // Only an empty IconPath triggers this. The DefaultIcon default
                                // value is used as given, including any index suffix.
                                using (var progIconKey = hkcr.OpenSubKey($"{progId}\\DefaultIcon", false))
                                {
                                    if (progIconKey != null)
                                    {
                                        iconPath = RegistryHelper.GetStringValue(progIconKey, null);
                                    }
                                }
                            }

                            // 如果仍然没有 IconPath，用 targetPath（通常是可执行文件，有图标资源）
                            if (string.IsNullOrEmpty(iconPath) && !string.IsNullOrEmpty(targetPath))
                            {
                                // The target path is used without an index suffix, unlike the
                                // other scanners, which append ,0.
                                iconPath = targetPath;
                            }

                            // MenuText goes through indirect-string resolution before anything
                            // else is tried.
                            var displayName = IndirectStringResolver.Resolve(menuText);

                            if (string.IsNullOrEmpty(displayName))
                            {
                                // 从 ProgId 默认值获取显示名
                                if (!string.IsNullOrEmpty(progId))
                                {
                                    using (var progKey = hkcr.OpenSubKey(progId, false))
                                    {
                                        if (progKey != null)
                                        {
                                            // 先试 FriendlyTypeName，再退回 ProgId 默认值
                                            displayName = RegistryHelper.GetStringValue(progKey, "FriendlyTypeName");
                                            // FriendlyTypeName comes first, then the ProgId's
                                            // default value. Only values found here are resolved;
                                            // the extension-name fallback is not.
                                            if (string.IsNullOrEmpty(displayName))
                                            {
                                                displayName = RegistryHelper.GetStringValue(progKey, null);
                                            }
                                        }
                                    }
                                }

                                // 仍然没有则直接用扩展名
                                if (string.IsNullOrEmpty(displayName))
                                {
                                    // Example: .xyz with no MenuText and no ProgId is shown as
                                    // .xyz.
                                    displayName = extKeyName;
                                }
                                else
                                {
                                    // 解析 @instdir\fnames.dll,-3009 这样的间接字符串
                                    displayName = IndirectStringResolver.Resolve(displayName);
                                }
                            }

                            // extension is always set. The flags record which effect values exist,
                            // and Command is not among them.
                            var attrs = new Dictionary<string, string>();
                            attrs["extension"] = extKeyName;
                            if (shellNewKey.GetValue("NullFile") != null)
                                attrs["nullFile"] = "true";
                            if (shellNewKey.GetValue("Data") != null)
                                attrs["data"] = "true";
                            if (shellNewKey.GetValue("FileName") != null)
                                attrs["fileName"] = "true";
                            if (shellNewKey.GetValue("Directory") != null)
                                attrs["directory"] = "true";

                            string source;
                            bool isThirdParty, isSystem;
                            SourceClassifier.Classify(targetPath, out source, out isThirdParty, out isSystem);

                            // The item is built for both folders, but a -ShellNew item is kept
                            // only when no enabled one was found earlier.
                            var item = new MenuItem
                            {
                                Id = $"shellnew::{extKeyName}",
                                Type = "shellnew",
                                Scene = "shellnew",
                                Name = displayName,
                                Command = command,
                                Enabled = isEnabled,
                                RegPath = "HKEY_CLASSES_ROOT\\" + effectivePath,
                                Source = source,
                                IsThirdParty = isThirdParty,
                                IsSystem = isSystem,
                                IconLocation = iconPath,
                                ItemFilePath = targetPath,
                                Attributes = attrs,
                            };

                            // Example: .txt with both ShellNew and -ShellNew. The first pass
                            // stores the enabled item. The second keeps that item's name, command,
                            // icon and attributes, sets Enabled to false and points RegPath at the
                            // -ShellNew key.
                            if (folder == "ShellNew")
                            {
                                found = item;
                            }
                            else
                            {
                                if (found != null)
                                {
                                    found.Enabled = false;
                                    found.RegPath = "HKEY_CLASSES_ROOT\\" + effectivePath;
                                    // The Id is recomputed from the same extension name, so it is
                                    // unchanged.
                                    found.Id = $"shellnew::{extKeyName}";
                                }
                                else
                                {
                                    // With only -ShellNew present, the item built from it stands
                                    // as a disabled entry.
                                    found = item;
                                }
                            }
                        }
                    }

                    // Extensions with no qualifying key are omitted. The dictionary holds one item
                    // per extension name, compared case-insensitively.
                    if (found != null)
                        collected[extKeyName] = found;
                }
            }

            var items = new List<MenuItem>(collected.Count);
            foreach (var kv in collected)
                items.Add(kv.Value);

            return items;
        }
    }
}

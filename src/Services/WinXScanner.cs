/*
 * Lists the Win+X menu entries stored as files in group folders under the local application-data
 * WinX directory. Each file in each subfolder, except desktop.ini, becomes one MenuItem; files
 * directly in the WinX folder itself are not listed. An entry is enabled unless the file has the
 * Hidden attribute. Its display name comes from the folder's desktop.ini LocalizedFileNames
 * section when present, and ReadLocalizedIniName reads that file once per entry. Its target and
 * icon come from ShellLinkResolver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CxMenuCli.Models;

namespace CxMenuCli.Services
{
    /// <summary>
    /// WinX 扫描：遍历 %LOCALAPPDATA%\Microsoft\Windows\WinX 目录。
    /// 每个 Group 文件夹下的每个条目文件（.lnk/.ps1/.cmd 等）就是一个菜单项。
    /// </summary>
    public static class WinXScanner
    {
        public static List<MenuItem> Scan()
        {
            var items = new List<MenuItem>();
            var winxPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Microsoft\Windows\WinX");

            // A missing WinX folder yields an empty list.
            if (!Directory.Exists(winxPath)) return items;

            foreach (var groupDir in Directory.GetDirectories(winxPath))
            {
                // The folder name becomes the group used in the Id and in the group attribute.
                var groupName = Path.GetFileName(groupDir);

                foreach (var filePath in Directory.GetFiles(groupDir))
                {
                    var fileName = Path.GetFileName(filePath);

                    // 跳过 desktop.ini
                    if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                    // 从 LocalizedFileNames 取显示名
                    var localizedName = ReadLocalizedIniName(filePath);
                    // 没有则用文件名（去掉扩展名）
                    var displayName = localizedName ?? Path.GetFileNameWithoutExtension(filePath);

                    // Hidden is the only attribute consulted, so any other state counts as
                    // enabled.
                    var isEnabled = (File.GetAttributes(filePath) & FileAttributes.Hidden) == 0;

                    // 激活目标（解析 .lnk 真实目标）
                    var activationTarget = ShellLinkResolver.ResolveTarget(filePath);

                    // 来源分类
                    string source;
                    bool isThirdParty, isSystem;
                    // A shortcut with no resolvable file target is classified as Windows. Any
                    // other file with no target goes to Classify with null.
                    if (string.IsNullOrEmpty(activationTarget)
                        && Path.GetExtension(filePath).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        // COM 壳命令（如 InputSwitch.lnk -> shell:::{...}）不指向文件系统可执行文件，
                        // 归为系统组件
                        source = "Windows";
                        isThirdParty = false;
                        isSystem = true;
                    }
                    else
                    {
                        SourceClassifier.Classify(activationTarget, out source, out isThirdParty, out isSystem);
                    }

                    // 图标位置
                    var iconLocation = ShellLinkResolver.ResolveIconLocation(filePath);
                    // Without an icon from the shortcut, index 0 of the target is used, or of the
                    // entry file itself when no target was found.
                    if (string.IsNullOrEmpty(iconLocation))
                        iconLocation = (activationTarget ?? filePath) + ",0";

                    // The Id joins the group folder and file name with a dot. Command is the entry
                    // file itself, and the group name is kept in Attributes.
                    items.Add(new MenuItem
                    {
                        Id = $"winx::{groupName}.{fileName}",
                        Type = "winx",
                        Scene = "winx",
                        Name = displayName,
                        Command = filePath,
                        Enabled = isEnabled,
                        RegPath = null,
                        Source = source,
                        IsThirdParty = isThirdParty,
                        IsSystem = isSystem,
                        IconLocation = iconLocation,
                        ItemFilePath = activationTarget ?? filePath,
                        Guid = null,
                        SubCommands = null,
                        Attributes = new Dictionary<string, string>
                        {
                            ["group"] = groupName,
                        },
                    });
                }
            }

            return items;
        }

        /// <summary>
        /// 读取 WinX 组文件夹下 desktop.ini 中 [LocalizedFileNames] 节，
        /// 返回 filePath（文件名）对应的本地化显示名；找不到则返回 null。
        /// 支持 @shell32.dll,-xxx 等间接字符串解析。
        /// </summary>
        private static string ReadLocalizedIniName(string filePath)
        {
            // The whole desktop.ini is read again for each entry. A missing file gives null, so
            // the caller falls back to the file name.
            var dir = Path.GetDirectoryName(filePath);
            var iniPath = Path.Combine(dir, "desktop.ini");
            if (!File.Exists(iniPath)) return null;

            var fileName = Path.GetFileName(filePath);
            var inSection = false;

            try
            {
                foreach (var line in File.ReadAllLines(iniPath))
                {
                    var trimmed = line.Trim();

                    if (trimmed.Equals("[LocalizedFileNames]", StringComparison.OrdinalIgnoreCase))
                    {
                        inSection = true;
                        continue;
                    }

                    if (inSection)
                    {
                        // Any later section header ends the search, so only keys inside
                        // LocalizedFileNames count.
                        if (trimmed.StartsWith("[")) break; // another section

                        var eqIdx = trimmed.IndexOf('=');
                        // eqIdx > 0 rules out lines without = and lines whose key would be empty.
                        // For example, "Item.lnk = Run" splits into key Item.lnk and value Run.
                        if (eqIdx > 0)
                        {
                            var key = trimmed.Substring(0, eqIdx).Trim();
                            var value = trimmed.Substring(eqIdx + 1).Trim();

                            // Keys are compared with the bare file name, case-insensitively. The
                            // first match is returned after indirect-string resolution.
                            if (key.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                            {
                                // 解析 @shell32.dll,-256 间接字符串
                                return IndirectStringResolver.Resolve(value);
                            }
                        }
                    }
                }
            }
            catch
            {
                // 忽略 IO 异常，降级用文件名
            }

            // Reached when the section or the key is absent, or when reading failed.
            return null;
        }
    }
}

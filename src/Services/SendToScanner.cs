/*
 * Lists the entries of the current user's SendTo folder as menu items. Each file except
 * desktop.ini becomes one sendto item: a shortcut is resolved through ShellLinkResolver to its
 * target, and the item is classified by SourceClassifier unless it is one of Windows' own special
 * shortcuts. Whether an entry is enabled comes from the hidden attribute of the SendTo file
 * itself, not of its target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CxMenuCli.Models;

namespace CxMenuCli.Services
{
    /// <summary>
    /// SendTo 扫描：“发送到”文件夹中的每个文件（.lnk 快捷方式及 Windows 特殊快捷方式）就是一个菜单项。
    /// </summary>
    public static class SendToScanner
    {
        /// <summary>
        /// Returns an empty list when there is no SendTo folder. A hidden file counts as disabled.
        /// </summary>
        public static List<MenuItem> Scan()
        {
            var items = new List<MenuItem>();
            var sendToPath = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
            if (!Directory.Exists(sendToPath)) return items;

            // Only files are listed; subfolders of SendTo are not.
            foreach (var filePath in Directory.GetFiles(sendToPath))
            {
                var fileName = Path.GetFileName(filePath);
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                // 快捷方式取真实目标，其余文件即自身
                var itemFilePath = ShellLinkResolver.ResolveTarget(filePath) ?? filePath;

                // The icon is read from the link file. When it has none, the target's first icon
                // is used, e.g. a link to C:\Tools\app.exe gets "C:\Tools\app.exe,0".
                var iconLocation = ShellLinkResolver.ResolveIconLocation(filePath);
                if (string.IsNullOrEmpty(iconLocation))
                    iconLocation = itemFilePath + ",0";

                string source;
                bool isThirdParty, isSystem;
                // 压缩文件夹、桌面快捷方式、邮件收件人等是 Windows 自带的特殊快捷方式
                if (SourceClassifier.IsWindowsSpecialShortcut(filePath))
                {
                    source = "Windows";
                    isThirdParty = false;
                    isSystem = true;
                }
                else
                {
                    SourceClassifier.Classify(itemFilePath, out source, out isThirdParty, out isSystem);
                }

                // The Id keeps the file extension and the Name drops it: "Notepad.lnk" gives id
                // "sendto::Notepad.lnk" and name "Notepad".
                items.Add(new MenuItem
                {
                    Id = $"sendto::{fileName}",
                    Type = "sendto",
                    Scene = "sendto",
                    Name = Path.GetFileNameWithoutExtension(filePath),
                    Enabled = (File.GetAttributes(filePath) & FileAttributes.Hidden) == 0,
                    Source = source,
                    IsThirdParty = isThirdParty,
                    IsSystem = isSystem,
                    IconLocation = iconLocation,
                    ItemFilePath = itemFilePath,
                });
            }

            return items;
        }
    }
}

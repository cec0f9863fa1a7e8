/*
 * Turns the enhanced-menu XML dictionary into MenuItem records and answers lookups against it.
 * Scan, TryFindShellItemNode and TryFindShellExGuid each find the file through ResolveXmlPath and
 * load their own copy, so nothing is shared between calls and edits to the file show up on the
 * next call. Every /Data/Group supplies a RegPath that is joined with each of its Shell or ShellEx
 * Items to form a registry location. The registry is then probed to decide whether the entry is
 * currently enabled. ParseShellItem and ParseShellExItem also resolve a display name, icon and
 * executable path, and SourceClassifier labels the item's source from that path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using CxMenuCli.Models;

namespace CxMenuCli.Services
{
    /// <summary>
    /// 增强菜单扫描：基于 Config/Dictionaries/Web/EnhanceMenusDic.xml，
    /// 每个 Group（按 RegPath 分类）下的 Shell 与 ShellEx 条目。
    /// </summary>
    public static class EnhanceMenusScanner
    {
        /// <summary>
        /// Returns an empty list, rather than throwing, when the file is missing or cannot be
        /// parsed. Groups without a RegPath are skipped. Within a group all Shell items come before
        /// its ShellEx items, each in document order, and items the parsers reject (null) are left
        /// out.
        /// </summary>
        public static List<MenuItem> Scan()
        {
            var items = new List<MenuItem>();

            var xmlPath = ResolveXmlPath("Web\\EnhanceMenusDic.xml");
            if (xmlPath == null) return items;

            var doc = new XmlDocument();
            // Clearing the resolver stops Load from fetching external DTDs or entities the file
            // may reference.
            doc.XmlResolver = null;
            // Any load failure, whether I/O or malformed XML, ends the scan with the list still
            // empty.
            try { doc.Load(xmlPath); }
            catch { return items; }

            // Absolute path: only Group elements that are direct children of the root Data element
            // are considered.
            var groupNodes = doc.SelectNodes("/Data/Group");
            if (groupNodes == null) return items;

            foreach (XmlNode group in groupNodes)
            {
                // RegPath is trimmed text. Its hive prefix (HKEY_CLASSES_ROOT\ or HKCR\) later
                // decides whether enablement can be checked.
                var regPath = ReadElementText(group, "RegPath");
                if (string.IsNullOrEmpty(regPath)) continue;

                // Shell 项（文件右键命令条目）
                var shellNode = group.SelectSingleNode("Shell");
                if (shellNode != null)
                {
                    foreach (XmlNode item in shellNode.SelectNodes("Item"))
                    {
                        var mi = ParseShellItem(item, regPath);
                        if (mi != null) items.Add(mi);
                    }
                }

                // ShellEx 项（CLSID 处理程序条目）
                var shellExNode = group.SelectSingleNode("ShellEx");
                if (shellExNode != null)
                {
                    foreach (XmlNode item in shellExNode.SelectNodes("Item"))
                    {
                        var mi = ParseShellExItem(item, regPath);
                        if (mi != null) items.Add(mi);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// 按增强菜单卡片键名定位 XML 中的 Shell Item 节点（供写入覆盖元数据用）
        /// </summary>
        public static bool TryFindShellItemNode(string keyName, out XmlNode itemNode, out string groupRegPath)
        {
            // Lookup is by the Shell Item's KeyName attribute, case-insensitive, across groups in
            // document order. The first match wins, so a KeyName repeated in a later group is
            // never returned. On every false return both outs are null.
            itemNode = null;
            groupRegPath = null;
            if (string.IsNullOrEmpty(keyName)) return false;

            var xmlPath = ResolveXmlPath("Web\\EnhanceMenusDic.xml");
            if (xmlPath == null) return false;

            var doc = new XmlDocument();
            doc.XmlResolver = null;
            try { doc.Load(xmlPath); } catch { return false; }

            var groupNodes = doc.SelectNodes("/Data/Group");
            if (groupNodes == null) return false;

            foreach (XmlNode group in groupNodes)
            {
                var regPath = ReadElementText(group, "RegPath");
                if (string.IsNullOrEmpty(regPath)) continue;

                var shellNode = group.SelectSingleNode("Shell");
                if (shellNode == null) continue;
                foreach (XmlNode item in shellNode.SelectNodes("Item"))
                {
                    // Items without a KeyName attribute yield null here and never match, because
                    // keyName was checked to be non-empty.
                    var itemKey = item.Attributes?["KeyName"]?.Value;
                    if (string.Equals(itemKey, keyName, StringComparison.OrdinalIgnoreCase))
                    {
                        itemNode = item;
                        groupRegPath = regPath;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 按 ShellEx 处理程序键名（无键名时为 Guid）定位字典中的 Guid 文本（供 enable 交叉解析用）
        /// </summary>
        public static bool TryFindShellExGuid(string handlerKey, out string guidText, out string groupRegPath)
        {
            // Matching uses the same key ParseShellExItem builds Ids and registry paths from:
            // KeyName when the attribute exists, and the Guid text otherwise. An item that has a
            // KeyName but no Guid element still matches, so the method can return true with
            // guidText null.
            guidText = null;
            groupRegPath = null;
            if (string.IsNullOrEmpty(handlerKey)) return false;

            var xmlPath = ResolveXmlPath("Web\\EnhanceMenusDic.xml");
            if (xmlPath == null) return false;

            var doc = new XmlDocument();
            doc.XmlResolver = null;
            try { doc.Load(xmlPath); } catch { return false; }

            var groupNodes = doc.SelectNodes("/Data/Group");
            if (groupNodes == null) return false;

            foreach (XmlNode group in groupNodes)
            {
                var regPath = ReadElementText(group, "RegPath");
                if (string.IsNullOrEmpty(regPath)) continue;

                var shellExNode = group.SelectSingleNode("ShellEx");
                if (shellExNode == null) continue;
                foreach (XmlNode item in shellExNode.SelectNodes("Item"))
                {
                    var itemKey = item.Attributes?["KeyName"]?.Value;
                    var guid = ReadElementText(item, "Guid");
                    // Only a missing attribute falls back to the Guid. An empty KeyName attribute
                    // stays empty and matches nothing, because handlerKey is non-empty.
                    if (itemKey == null) itemKey = guid;
                    if (string.Equals(itemKey, handlerKey, StringComparison.OrdinalIgnoreCase))
                    {
                        guidText = guid;
                        groupRegPath = regPath;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 定位 XML 字典文件（优先 %APPDATA% 下的 ContextMenuManager\Config\Dictionaries，其次程序目录 Config\Dictionaries）。
        /// </summary>
        private static string ResolveXmlPath(string relativePath)
        {
            // 1) %APPDATA%\ContextMenuManager\Config\Dictionaries
            var realConfig = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ContextMenuManager", "Config", "Dictionaries", relativePath);
            // A file under the roaming application-data folder shadows the copy shipped beside the
            // executable.
            if (File.Exists(realConfig)) return realConfig;

            // 2) 与可执行文件同目录 Config\Dictionaries
            var exeDir = Path.GetDirectoryName(typeof(EnhanceMenusScanner).Assembly.Location);
            var exeConfig = Path.Combine(exeDir, "Config", "Dictionaries", relativePath);
            if (File.Exists(exeConfig)) return exeConfig;

            // Null means neither location has the file, and every caller treats that as nothing
            // found.
            return null;
        }

        /// <summary>
        /// Returns the trimmed inner text of the first node matching xpath under parent, or null
        /// when none matches. An element that exists but is empty gives an empty string.
        /// </summary>
        private static string ReadElementText(XmlNode parent, string xpath)
        {
            return parent.SelectSingleNode(xpath)?.InnerText?.Trim();
        }

        /// <summary>
        /// 读取本地化文本：优先取 Culture 与当前 UI Culture 一致的选项，
        /// 其次取无 Culture（或为空）的选项，再无则取第一个。
        /// </summary>
        private static string ReadCultureText(XmlNode parent, string xpath)
        {
            // The candidates are all nodes matching xpath, and the result is their Value
            // attribute, not their text. Example: options with Culture zh-CN and with no Culture,
            // under UI culture en-US. The first pass finds no match, and the second returns the
            // option without Culture. If every option has some other nonempty Culture, the first
            // option is returned.
            var nodes = parent.SelectNodes(xpath);
            if (nodes == null || nodes.Count == 0) return null;

            // The full culture name is compared. An option marked with a neutral culture such as
            // zh therefore does not match a UI culture of zh-CN.
            string cur = CultureInfo.CurrentUICulture.Name;

            // 1) Culture == 当前 UI Culture
            foreach (XmlNode opt in nodes)
            {
                XmlNode cultureNode = opt.SelectSingleNode("Culture");
                if (cultureNode != null && cultureNode.InnerText.Trim().Equals(cur, StringComparison.OrdinalIgnoreCase))
                    return opt.Attributes?["Value"]?.Value;
            }
            // 2) 中性 Culture（无 Culture 或为空）
            foreach (XmlNode opt in nodes)
            {
                XmlNode cultureNode = opt.SelectSingleNode("Culture");
                // Options with a nonempty Culture are passed over here. The first option with no
                // Culture element, or only whitespace in it, wins.
                if (cultureNode != null && !string.IsNullOrEmpty(cultureNode.InnerText?.Trim()))
                    continue;
                return opt.Attributes?["Value"]?.Value;
            }
            // 3) 兜底：第一个
            return nodes[0]?.Attributes?["Value"]?.Value;
        }

        /// <summary>
        /// Returns null when the Item lacks a KeyName, since the key name forms both the registry
        /// path and the Id.
        /// </summary>
        private static MenuItem ParseShellItem(XmlNode item, string groupRegPath)
        {
            var keyName = item.Attributes?["KeyName"]?.Value;
            if (string.IsNullOrEmpty(keyName)) return null;

            // MUIVerb and Icon come from attributes of the Value/REG_SZ child, not from its text.
            var valueNode = item.SelectSingleNode("Value/REG_SZ");
            string muiVerb = null;
            string iconAttr = null;
            if (valueNode != null)
            {
                muiVerb = valueNode.Attributes?["MUIVerb"]?.Value;
                iconAttr = valueNode.Attributes?["Icon"]?.Value;
            }

            var localizedText = ReadCultureText(item, "Text");
            // Name order is localized Text, then MUIVerb, then KeyName. With no Text, MUIVerb
            // "Copy path" and KeyName CopyPath, the name is "Copy path".
            var name = string.IsNullOrEmpty(localizedText) ? muiVerb ?? keyName : localizedText;

            string commandText = null;
            XmlNode subKeyNode = item.SelectSingleNode("SubKey/Command");
            if (subKeyNode != null)
            {
                var fileName = ReadElementText(subKeyNode, "FileName");
                var arguments = ReadElementText(subKeyNode, "Arguments");
                // A command exists only when FileName is non-empty. FileName cmd.exe with
                // Arguments /k dir gives "cmd.exe /k dir", while Arguments alone are dropped.
                if (!string.IsNullOrEmpty(fileName))
                {
                    commandText = fileName;
                    if (!string.IsNullOrEmpty(arguments))
                        commandText += " " + arguments;
                }
            }

            // 注册表真实写入位置 = Group RegPath + "\shell\" + KeyName
            var regPath = groupRegPath + "\\shell\\" + keyName;

            // 启用状态：实体 KeyName 子键存在即视为启用
            var isEnabled = false;
            // Both hive spellings are stripped to a path relative to HKEY_CLASSES_ROOT. A RegPath
            // in any other hive is never opened, so such items report disabled.
            if (regPath.StartsWith("HKEY_CLASSES_ROOT\\", StringComparison.OrdinalIgnoreCase))
            {
                using (var shellKey = RegistryHelper.OpenClassesRoot(regPath.Substring("HKEY_CLASSES_ROOT\\".Length)))
                {
                    // Only existence matters: the key is opened and disposed at once, and no value
                    // inside it is read.
                    isEnabled = shellKey != null;
                }
            }
            else if (regPath.StartsWith("HKCR\\", StringComparison.OrdinalIgnoreCase))
            {
                using (var shellKey = RegistryHelper.OpenClassesRoot(regPath.Substring("HKCR\\".Length)))
                {
                    isEnabled = shellKey != null;
                }
            }

            // The path extracted from the command goes through ResolveFilePath. The extracted path
            // is kept when resolution gives nothing.
            var targetPath = SourceClassifier.ExtractExecutablePath(commandText);
            var resolvedTarget = SourceClassifier.ResolveFilePath(targetPath);
            if (!string.IsNullOrEmpty(resolvedTarget))
                targetPath = resolvedTarget;

            string source;
            bool isThirdParty, isSystem;
            SourceClassifier.Classify(targetPath, out source, out isThirdParty, out isSystem);

            // Without an Icon attribute, the executable's first icon resource (index 0) is used,
            // e.g. C:\Tools\app.exe,0.
            if (string.IsNullOrEmpty(iconAttr) && !string.IsNullOrEmpty(targetPath))
                iconAttr = targetPath + ",0";

            // The icon key is added only when some icon is known, so consumers can test for its
            // presence.
            var attrs = new Dictionary<string, string>();
            if (iconAttr != null)
                attrs["icon"] = iconAttr;

            // The Id depends only on KeyName. Two groups that share a KeyName therefore yield
            // items with equal Ids but different RegPaths.
            return new MenuItem
            {
                Id = $"enhancemenus::shell.{keyName}",
                Type = "enhancemenus",
                Scene = "enhancemenus",
                Name = name,
                Command = commandText,
                Enabled = isEnabled,
                RegPath = regPath,
                Source = source,
                IsThirdParty = isThirdParty,
                IsSystem = isSystem,
                IconLocation = iconAttr,
                ItemFilePath = targetPath,
                Attributes = attrs,
                SubCommands = null,
            };
        }

        /// <summary>
        /// Returns null only when both Guid and KeyName are missing or empty. Either one is enough
        /// to build the key name, the Id and the registry path.
        /// </summary>
        private static MenuItem ParseShellExItem(XmlNode item, string groupRegPath)
        {
            var keyName = item.Attributes?["KeyName"]?.Value;
            var guid = ReadElementText(item, "Guid");
            if (string.IsNullOrEmpty(guid) && string.IsNullOrEmpty(keyName)) return null;

            var name = ReadCultureText(item, "Text");
            // Name order is localized Text, then the default value of HKCR\CLSID\<Guid>, then
            // KeyName, then the Guid itself.
            if (string.IsNullOrEmpty(name))
            {
                if (!string.IsNullOrEmpty(guid))
                {
                    using (var clsidKey = RegistryHelper.OpenClassesRoot("CLSID\\" + guid))
                    {
                        name = RegistryHelper.GetStringValue(clsidKey, null);
                    }
                }
                if (string.IsNullOrEmpty(name))
                    name = keyName ?? guid;
            }

            // Same preference as TryFindShellExGuid: KeyName names the handler key, and the Guid
            // does when KeyName is absent.
            var regKeyName = keyName ?? guid;
            var regPath = groupRegPath + "\\shellex\\ContextMenuHandlers\\" + regKeyName;

            // Unlike ParseShellItem, this passes a RegPath without a recognised prefix to
            // OpenClassesRoot unchanged. For example, HKCR\Directory\Background becomes
            // Directory\Background, while Directory\Background stays as it is.
            var classesRootPath = groupRegPath;
            if (classesRootPath.StartsWith("HKEY_CLASSES_ROOT\\", StringComparison.OrdinalIgnoreCase))
                classesRootPath = classesRootPath.Substring("HKEY_CLASSES_ROOT\\".Length);
            else if (classesRootPath.StartsWith("HKCR\\", StringComparison.OrdinalIgnoreCase))
                classesRootPath = classesRootPath.Substring("HKCR\\".Length);

            var isEnabled = false;
            using (var handlersKey = RegistryHelper.OpenClassesRoot(
                        classesRootPath + "\\shellex\\ContextMenuHandlers"))
            {
                if (handlersKey != null)
                {
                    // The item counts as enabled if any handler's default value contains the Guid,
                    // whatever that handler's own name is. With no Guid, the handler named by
                    // KeyName must exist.
                    foreach (var subName in handlersKey.GetSubKeyNames())
                    {
                        using (var sub = handlersKey.OpenSubKey(subName))
                        {
                            var val = RegistryHelper.GetStringValue(sub, null);
                            // The Guid test is a case-insensitive substring check. A dictionary
                            // Guid written without braces therefore also matches a braced default
                            // value, but a braced dictionary Guid does not match an unbraced
                            // value.
                            if (string.IsNullOrEmpty(guid)
                                ? subName.Equals(keyName, StringComparison.OrdinalIgnoreCase)
                                : val != null && val.IndexOf(guid, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                isEnabled = true;
                                break;
                            }
                        }
                    }
                }
            }

            // An Icon element in the dictionary wins. Only without one is the icon looked up
            // through the CLSID.
            var iconAttr = ReadElementText(item, "Icon");

            // Without a Guid there is no file path, and Classify receives null.
            var clsidFilePath = !string.IsNullOrEmpty(guid) ? ClsidResolver.ResolveExecutablePath(guid) : null;

            if (string.IsNullOrEmpty(iconAttr) && !string.IsNullOrEmpty(guid))
            {
                iconAttr = ClsidResolver.ResolveIconLocation(guid);
            }

            string source;
            bool isThirdParty, isSystem;
            SourceClassifier.Classify(clsidFilePath, out source, out isThirdParty, out isSystem);

            // Handlers carry no command line. The Id suffix is the same key as the registry key
            // name: KeyName, or else the Guid.
            return new MenuItem
            {
                Id = $"enhancemenus::shellex.{keyName ?? guid}",
                Type = "enhancemenus",
                Scene = "enhancemenus",
                Name = name,
                Command = null,
                Enabled = isEnabled,
                RegPath = regPath,
                Source = source,
                IsThirdParty = isThirdParty,
                IsSystem = isSystem,
                IconLocation = iconAttr,
                ItemFilePath = clsidFilePath,
                Guid = guid,
            };
        }
    }
}

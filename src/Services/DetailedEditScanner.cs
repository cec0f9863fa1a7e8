/*
 * Reads an XML dictionary of property-page tweaks and turns each rule item into a MenuItem whose
 * Enabled flag reflects the machine's current setting. Scan finds the file and walks every Group.
 * It hands each Item to ParseRuleItem along with the group's RegPath, its FilePath and whether the
 * group has an IsIniGroup element. ParseRuleItem picks the localized label, then reads the state
 * from an INI file through ReadIniValue or from the registry through EvaluateRegRule. A missing
 * file, unreadable XML or failed lookup gives fewer items or an enabled state rather than an
 * exception.
 */
using CxMenuCli.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace CxMenuCli.Services
{
    /// <summary>
    /// 详细信息属性页增强规则（Web/DetailedEditDic.xml）
    /// 每个 Group 含 RegPath（或 FilePath）+ Item[Text + Rule(RegPath/ValueName/On/Off)]
    /// 用 Rule 中的注册表值判断勾选状态
    /// </summary>
    public static class DetailedEditScanner
    {
        /// <summary>
        /// Returns an empty list, not null, when the dictionary is absent or fails to load. Items
        /// without text or without a Rule are skipped silently.
        /// </summary>
        public static List<MenuItem> Scan()
        {
            var items = new List<MenuItem>();

            var xmlPath = ResolveXmlPath(@"Web\DetailedEditDic.xml");
            if (xmlPath == null) return items;

            var doc = new XmlDocument();
            try { doc.Load(xmlPath); } catch { return items; }

            var groupNodes = doc.SelectNodes("/Data/Group");
            if (groupNodes == null) return items;

            foreach (XmlNode groupNode in groupNodes)
            {
                var isIniGroup = groupNode.SelectSingleNode("IsIniGroup") != null;
                var regPath = ReadElementText(groupNode, "RegPath");
                var filePath = ReadElementText(groupNode, "FilePath");

                var itemNodes = groupNode.SelectNodes("Item");
                if (itemNodes == null) continue;

                foreach (XmlNode itemNode in itemNodes)
                {
                    var item = ParseRuleItem(itemNode, regPath, filePath, isIniGroup);
                    if (item != null) items.Add(item);
                }
            }

            return items;
        }

        /// <summary>
        /// Looks first under Config\Dictionaries in a folder of the roaming application-data
        /// directory, then under Config\Dictionaries beside the assembly, so a per-user copy takes
        /// precedence. Returns null when neither file exists.
        /// </summary>
        private static string ResolveXmlPath(string relativePath)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var path = Path.Combine(appData, "ContextMenuManager", "Config", "Dictionaries", relativePath);
            if (File.Exists(path)) return path;

            var exeDir = Path.GetDirectoryName(typeof(DetailedEditScanner).Assembly.Location);
            path = Path.Combine(exeDir, "Config", "Dictionaries", relativePath);
            if (File.Exists(path)) return path;

            return null;
        }

        /// <summary>读取指定 XmlNode 中第一个匹配节点的文本值（非多语言）</summary>
        private static string ReadElementText(XmlNode parent, string xpath)
        {
            var node = parent.SelectSingleNode(xpath);
            return node?.InnerText?.Trim();
        }

        /// <summary>从多语言 XmlNodeList 中读取当前语言的文本，回退到第一个</summary>
        private static string ReadCultureText(XmlNode parent, string xpath)
        {
            var nodes = parent.SelectNodes(xpath);
            if (nodes == null || nodes.Count == 0) return null;

            // Matching is on the full culture name and ignores case, so a node tagged zh does not
            // match a current culture of zh-CN.
            var currentCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
            foreach (XmlNode node in nodes)
            {
                var cultureNode = node.SelectSingleNode("Culture");
                if (cultureNode != null && cultureNode.InnerText.Trim().Equals(currentCulture, StringComparison.OrdinalIgnoreCase))
                    return node.Attributes?["Value"]?.Value;
            }
            foreach (XmlNode node in nodes)
            {
                var cultureNode = node.SelectSingleNode("Culture");
                if (cultureNode == null || string.IsNullOrEmpty(cultureNode.InnerText?.Trim()))
                    return node.Attributes?["Value"]?.Value;
            }
            return nodes[0]?.Attributes?["Value"]?.Value;
        }

        private static MenuItem ParseRuleItem(
            XmlNode itemNode, string groupRegPath, string groupFilePath, bool isIniGroup)
        {
            // The label comes from the Value attribute of a Text child, not from its inner text.
            var text = ReadCultureText(itemNode, "Text");
            if (string.IsNullOrEmpty(text)) return null;

            var ruleNode = itemNode.SelectSingleNode("Rule");
            if (ruleNode == null) return null;

            var ruleRegPath = ruleNode.Attributes?["RegPath"]?.Value;
            var valueName = ruleNode.Attributes?["ValueName"]?.Value;
            var offValue = ruleNode.Attributes?["Off"]?.Value;
            var onValue = ruleNode.Attributes?["On"]?.Value;

            // Defaults to enabled and turns false only when a rule's current value can be read and
            // equals its Off value.
            var enabled = true;
            // INI groups take this branch even when the rule also has a RegPath. A missing file,
            // Section or KeyName leaves the item enabled.
            if (isIniGroup && !string.IsNullOrEmpty(groupFilePath))
            {
                var resolvedFilePath = Environment.ExpandEnvironmentVariables(groupFilePath);
                if (File.Exists(resolvedFilePath))
                {
                    var iniSection = ruleNode.Attributes?["Section"]?.Value;
                    var iniKeyName = ruleNode.Attributes?["KeyName"]?.Value;
                    // A missing key yields null, which differs from any non-null Off value and so
                    // counts as enabled. When Off is also absent, null equals null and the item
                    // reads as disabled.
                    if (!string.IsNullOrEmpty(iniSection) && !string.IsNullOrEmpty(iniKeyName))
                        enabled = ReadIniValue(resolvedFilePath, iniSection, iniKeyName) != offValue;
                }
            }
            else if (!string.IsNullOrEmpty(ruleRegPath))
            {
                // A rule path starting with a backslash is relative to the group's RegPath. For
                // example, group HKCU\Software\X plus \Sub gives HKCU\Software\X\Sub. Any other
                // rule path is used as a full path.
                var fullRegPath = ruleRegPath.StartsWith("\\") 
                    ? groupRegPath + ruleRegPath 
                    : ruleRegPath;
                enabled = EvaluateRegRule(fullRegPath, valueName, offValue, onValue);
            }

            // The reported path prefers the rule's own path, even in its relative backslash form,
            // then the group FilePath, then the group RegPath.
            var regPath = ruleRegPath ?? groupFilePath ?? groupRegPath;

            var attrs = new Dictionary<string, string>();
            if (isIniGroup) attrs["iniGroup"] = "true";
            if (!string.IsNullOrEmpty(valueName)) attrs["valueName"] = valueName;

            // The Id is built from the label's string hash, so two items with the same label share
            // an Id. ItemResolver rejects the detailededit scene for state changes.
            return new MenuItem
            {
                Id = "detailededit::" + text.GetHashCode(),
                Type = "detailededit",
                Scene = "detailededit",
                Name = text,
                Command = null,
                Enabled = enabled,
                RegPath = regPath,
                Source = "Windows",
                IsThirdParty = false,
                IsSystem = true,
                Attributes = attrs
            };
        }

        /// <summary>
        /// 按完整注册表路径评估值规则。当前值与 offValue 匹配时返回 false，其余情况返回 true。
        /// </summary>
        private static bool EvaluateRegRule(string fullRegPath, string valueName, string offValue, string onValue)
        {
            try
            {
                var normalized = fullRegPath.Trim();
                // Splits off the hive at the first backslash. HKLM\Software\A gives root HKLM and
                // subPath Software\A, while a bare HKCU opens the hive root with an empty subPath.
                var slashIdx = normalized.IndexOf('\\');
                var rootAlias = slashIdx > 0 ? normalized.Substring(0, slashIdx) : normalized;
                var subPath = slashIdx > 0 ? normalized.Substring(slashIdx + 1) : "";

                Microsoft.Win32.RegistryKey key;
                switch (rootAlias.ToUpperInvariant())
                {
                    case "HKEY_CLASSES_ROOT": case "HKCR":
                        key = RegistryHelper.OpenClassesRoot(subPath);
                        break;
                    case "HKEY_LOCAL_MACHINE": case "HKLM":
                        key = RegistryHelper.OpenLocalMachine(subPath);
                        break;
                    case "HKEY_CURRENT_USER": case "HKCU":
                        key = RegistryHelper.OpenCurrentUser(subPath);
                        break;
                    default:
                        // Hives not listed above, such as HKEY_USERS, count as enabled.
                        return true;
                }

                using (key)
                {
                    if (key == null) return true;
                    var val = key.GetValue(valueName);
                    if (val == null) return true;

                    // The comparison uses the value's ToString form and is case-sensitive. For
                    // example, a DWORD 0 matches Off="0".
                    var strVal = val.ToString();
                    if (!string.IsNullOrEmpty(offValue) && strVal == offValue) return false;
                    return true;
                }
            }
            catch { return true; }
        }

        /// <summary>
        /// Reads an INI file line by line. A line starting with [ switches the current section,
        /// compared ignoring case. Inside that section, the first line beginning with key= or key =
        /// returns the trimmed text after its first equals sign, so "Size = 12" gives 12. Returns
        /// null when the section or key is absent or the file can't be read.
        /// </summary>
        private static string ReadIniValue(string filePath, string section, string key)
        {
            try
            {
                var inSection = false;
                foreach (var line in File.ReadAllLines(filePath))
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("["))
                    {
                        var sectionName = trimmed.TrimStart('[').TrimEnd(']').Trim();
                        inSection = sectionName.Equals(section, StringComparison.OrdinalIgnoreCase);
                    }
                    else if (inSection
                          && (trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)
                          || trimmed.StartsWith(key + " =", StringComparison.OrdinalIgnoreCase)))
                    {
                        var eqIdx = trimmed.IndexOf('=');
                        return eqIdx >= 0 ? trimmed.Substring(eqIdx + 1).Trim() : null;
                    }
                }
            }
            catch { }
            return null;
        }
    }
}

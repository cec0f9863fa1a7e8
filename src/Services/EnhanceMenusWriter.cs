/*
 * Writes menu definitions from an XML fragment into the registry. WriteShellItem hands the node to
 * WriteSubKeysValue, which sets the key's default value, then named values from a Value child,
 * then recurses into SubKey children at regPath\childName. A Command node's default value is
 * composed by WriteCommandValue, optionally wrapped as an mshta ShellExecute call.
 * WriteShellExItem only stores a handler GUID as a key's default value. The public methods turn
 * any exception into a false return, so false may follow keys that were already written.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Xml;

namespace CxMenuCli.Services
{
    /// <summary>
    /// EnhanceMenus（增强菜单）写入服务
    /// 将菜单配置节点写入注册表
    /// </summary>
    public static class EnhanceMenusWriter
    {
        #region Shell/ShellEx 写入方法

        /// <summary>
        /// 写入 Shell 类型菜单项（右键菜单）
        /// </summary>
        public static bool WriteShellItem(XmlNode itemXE, string regPath)
        {
            // Returns false only for a null node, an empty path or an exception during the
            // recursive write. Keys that could not be created are skipped without making the
            // result false.
            if (itemXE == null || string.IsNullOrEmpty(regPath))
                return false;

            try
            {
                WriteSubKeysValue(itemXE, regPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 写入 ShellEx 类型菜单项（COM 扩展/Shell 上下文菜单处理程序）
        /// </summary>
        public static bool WriteShellExItem(string regPath, string guidText)
        {
            if (string.IsNullOrEmpty(regPath) || string.IsNullOrEmpty(guidText))
                return false;

            try
            {
                // 默认值为带花括号的 {GUID}
                var guid = Guid.TryParse(guidText, out var parsedGuid)
                    ? parsedGuid.ToString("B") : guidText;

                // The key is created if absent. A GUID written without braces gains them, while
                // text that fails to parse is stored as given.
                using (var key = RegistryHelper.CreateWritable(regPath))
                {
                    if (key == null)
                        return false;
                    key.SetValue("", guid, RegistryValueKind.String);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region 从菜单配置写入注册表

        private static void WriteSubKeysValue(XmlNode keyXN, string regPath)
        {
            var defaultValue = (keyXN as XmlElement)?.GetAttribute("Default");

            // Default wins over Command. A Command node that also has a Default attribute gets
            // that expanded literal, and its FileName and Arguments are ignored.
            if (!string.IsNullOrEmpty(defaultValue))
            {
                // 对顶级 Default 属性值也进行环境变量展开（如 FilePath="%AppData%\Dropbox\bin\DropboxExt.16.dll"）
                using (var writableKey = RegistryHelper.CreateWritable(regPath))
                    writableKey?.SetValue("", Environment.ExpandEnvironmentVariables(defaultValue), RegistryValueKind.String);
            }
            else if (keyXN.Name == "Command")
            {
                WriteCommandValue(keyXN, regPath);
            }

            WriteAttributesValue(keyXN.SelectSingleNode("Value"), regPath);

            var subKeys = keyXN.SelectSingleNode("SubKey");
            if (subKeys != null)
                foreach (XmlNode subKey in subKeys.ChildNodes)
                {
                    // Every other child's element name becomes the subkey name, and the child is
                    // processed by the same rules recursively.
                    if (subKey is XmlComment) continue;
                    WriteSubKeysValue(subKey, regPath + "\\" + subKey.Name);
                }
        }

        private static void WriteAttributesValue(XmlNode valueXN, string regPath)
        {
            if (valueXN == null)
                return;

            // Each type of child (REG_SZ, REG_DWORD, ...) is written; of several children of one
            // type, only the one picked for the current UI culture.
            var typeNames = new HashSet<string>();
            foreach (XmlNode typeXN in valueXN.ChildNodes)
            {
                if (typeXN is XmlComment || !typeNames.Add(typeXN.Name)) continue;
                var bestValueXN = SelectBestCultureNode(valueXN.SelectNodes(typeXN.Name));
                if (bestValueXN == null || bestValueXN.Attributes == null)
                    continue;

                // The key is opened once per value type. If it can't be created, the method stops
                // instead of trying the remaining types.
                using (var writableKey = RegistryHelper.CreateWritable(regPath))
                {
                    if (writableKey == null)
                        return;

                    // Each attribute on the chosen element is a value name/data pair. Element
                    // names other than the three handled types write nothing.
                    foreach (XmlAttribute attribute in bestValueXN.Attributes)
                    {
                        switch (bestValueXN.Name)
                        {
                            case "REG_SZ":
                                // 展开环境变量（如 %ProgramFiles%、%SystemRoot%）
                                writableKey.SetValue(attribute.Name,
                                    Environment.ExpandEnvironmentVariables(attribute.Value),
                                    RegistryValueKind.String);
                                break;
                            case "REG_EXPAND_SZ":
                                // 保留 %ProgramFiles% 等环境变量占位符，不做展开
                                writableKey.SetValue(attribute.Name, attribute.Value, RegistryValueKind.ExpandString);
                                break;
                            case "REG_DWORD":
                                // Hex needs a 0x prefix, so "0x10" writes 16 and "10" writes 10. A
                                // value that can't be parsed throws, and WriteShellItem then
                                // returns false.
                                int fromBase = attribute.Value.ToLowerInvariant().StartsWith("0x") ? 16 : 10;
                                writableKey.SetValue(attribute.Name,
                                    Convert.ToInt32(attribute.Value, fromBase),
                                    RegistryValueKind.DWord);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is written when FileName is missing or blank. FileName and Arguments are
        /// environment-expanded before Prefix and Suffix are added, so those two attributes are
        /// used literally.
        /// </summary>
        private static void WriteCommandValue(XmlNode cmdXE, string regPath)
        {
            var fileNameXN = cmdXE.SelectSingleNode("FileName");
            var argsXE = cmdXE.SelectSingleNode("Arguments") as XmlElement;
            var shellExecuteXE = cmdXE.SelectSingleNode("ShellExecute") as XmlElement;

            var fileName = fileNameXN?.InnerText?.Trim();
            if (string.IsNullOrEmpty(fileName))
                return;

            var arguments = argsXE?.InnerText?.Trim() ?? "";
            fileName = Environment.ExpandEnvironmentVariables(fileName);
            arguments = Environment.ExpandEnvironmentVariables(arguments);

            // 参数前后缀（来自 Arguments 元素的 Prefix/Suffix 属性）
            var argPrefix = argsXE?.GetAttribute("Prefix") ?? "";
            var argSuffix = argsXE?.GetAttribute("Suffix") ?? "";
            if (argPrefix.Length > 0 || argSuffix.Length > 0)
                arguments = argPrefix + arguments + argSuffix;

            string commandValue;
            if (shellExecuteXE != null)
            {
                var verb = shellExecuteXE.HasAttribute("Verb") ? shellExecuteXE.GetAttribute("Verb") : "open";
                var windowStyle = shellExecuteXE.HasAttribute("WindowStyle") ? Convert.ToInt32(shellExecuteXE.GetAttribute("WindowStyle")) : 1;
                // A missing Directory attribute gives an empty string, which
                // BuildShellExecuteCommand replaces with the file's folder.
                var directory = Environment.ExpandEnvironmentVariables(shellExecuteXE.GetAttribute("Directory") ?? "");
                commandValue = BuildShellExecuteCommand(fileName, arguments, verb, windowStyle, directory);
            }
            else
            {
                // Without ShellExecute, the file name and arguments are joined by one space and
                // stored unquoted, so notepad.exe and %1 give "notepad.exe %1".
                commandValue = fileName;
                if (arguments != string.Empty)
                    commandValue += " " + arguments;
            }

            using (var writableKey = RegistryHelper.CreateWritable(regPath))
                if (writableKey != null)
                    writableKey.SetValue("", commandValue, RegistryValueKind.String);
        }

        /// <summary>
        /// 构建 ShellExecute 类型的命令值（通过 mshta vbscript 的 shell.application.shellexecute 调用）
        /// </summary>
        private static string BuildShellExecuteCommand(string fileName, string arguments, string verb, int windowStyle, string directory)
        {
            // Quotes inside the arguments are doubled so they survive inside the VBScript string
            // literal, so "%1" becomes ""%1"".
            arguments = (arguments ?? "").Replace("\"", "\"\"");
            if (string.IsNullOrEmpty(directory))
                try { directory = System.IO.Path.GetDirectoryName(fileName) ?? ""; } catch { directory = ""; }

            // For notepad.exe, %1, open, 1 and C:\Dir the result is mshta
            // vbscript:createobject("shell.application").shellexecute("notepad.exe","%1","C:\Dir","open",1)(close).
            return "mshta vbscript:createobject(\"shell.application\").shellexecute(\"" + fileName + "\",\"" + arguments + "\",\"" + directory + "\",\"" + verb + "\"," + windowStyle + ")(close)";
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// Picks the first candidate whose Culture equals the current UI culture name. Failing
        /// that, it takes the first candidate with no Culture child. If every candidate is tagged
        /// for another culture, it takes the first non-comment candidate. Returns null only for an
        /// empty or comment-only list.
        /// </summary>
        private static XmlNode SelectBestCultureNode(XmlNodeList candidates)
        {
            if (candidates == null || candidates.Count == 0)
                return null;

            var currentCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
            XmlNode fallback = null;

            foreach (XmlNode candidate in candidates)
            {
                if (candidate is XmlComment) continue;

                var cultureXN = candidate.SelectSingleNode("Culture");
                if (cultureXN != null)
                {
                    if (!cultureXN.InnerText.Trim().Equals(currentCulture, StringComparison.OrdinalIgnoreCase))
                        continue;
                    return candidate;
                }
                if (fallback == null)
                    fallback = candidate;
            }

            if (fallback != null)
                return fallback;

            foreach (XmlNode candidate in candidates)
            {
                if (candidate is XmlComment) continue;
                return candidate;
            }

            return null;
        }

        #endregion
    }
}

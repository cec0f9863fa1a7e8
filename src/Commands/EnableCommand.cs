/*
 * Reverses DisableCommand for one id by resolving it to a target, dispatching on the target type
 * and undoing the matching change. It deletes flag values, moves a key back from its disabled
 * location, resets file attributes, removes a GUID from the blocked lists, or rewrites an
 * enhancemenus entry from scanner data. The outcome is returned as JSON; unsupported types use a
 * separate error shape with an error field instead of message. For the shell item
 * directory::CCleanClean, a key that cannot be opened is recreated, pointing at an executable
 * found beside this program or in its parent directory.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using CxMenuCli.Models;
using CxMenuCli.Services;
using Microsoft.Win32;

namespace CxMenuCli.Commands
{
    public static class EnableCommand
    {
        // 清理文件夹垃圾入口
        private const string CCleanCleanId = "directory::CCleanClean";
        /// <summary>
        /// Compared case-insensitively against a candidate executable's OriginalFilename and
        /// InternalName version fields.
        /// </summary>
        private const string ProductInternalName = "Clean.exe";
        /// <summary>
        /// Fallback file names that FindProductExePath checks when no executable matches by version
        /// info. The first name also forms the last-resort path.
        /// </summary>
        private static readonly string[] ProductExeNames = { "uiClean.exe", "CClean.exe" };

        /// <summary>
        /// With a non-null regPathOverride the target is built as a shell item whose enabled and
        /// disabled paths are equal, so only EnableShell can run for it.
        /// </summary>
        public static string Run(string id, string regPathOverride, string invokedCommand)
        {
            var target = regPathOverride != null
                ? new ItemResolver.ResolvedTarget { Id = id, Type = "shell", RegPath = regPathOverride, RegPathDisabled = regPathOverride, IsShellType = true }
                : ItemResolver.Resolve(id);

            bool ok;
            string message = null;
            int errCode = 0;

            // Failure codes mirror DisableCommand: FileNotFound for sendto and winx, and
            // PermissionDenied for every other handled type.
            switch (target.Type)
            {
                case "shell":
                    ok = EnableShell(target);
                    message = ok ? "已启用" : "启用失败，请以管理员身份运行";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "shellEx":
                    ok = EnableShellEx(target);
                    message = ok ? "已启用" : "启用失败，请以管理员身份运行";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "sendto":
                case "winx":
                    ok = EnableFile(target);
                    message = ok ? "已启用" : "启用失败，文件不存在或无法访问";
                    if (!ok) errCode = (int)CxMenuErrorCode.FileNotFound;
                    break;

                case "shellnew":
                    ok = EnableShellNew(target);
                    message = ok ? "已启用" : "启用失败，请以管理员身份运行";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "openwith":
                    ok = EnableOpenWith(target);
                    message = ok ? "已启用" : "启用失败，请以管理员身份运行";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "guidblocked":
                    ok = EnableGuidBlocked(target);
                    message = ok ? "已从屏蔽列表移除" : "启用失败，请以管理员身份运行";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "ie":
                    ok = EnableIE(target);
                    message = ok ? "已启用" : "启用失败";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "enhancemenus":
                    ok = EnableEnhanceMenus(target);
                    message = ok ? "已启用" : "启用失败";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                default:
                    // Unsupported types go through WriteError, whose JSON carries an error
                    // property rather than message.
                    return WriteError(invokedCommand, id, "不支持的菜单类型: " + target.Type, (int)CxMenuErrorCode.UnsupportedType);
            }

            return WriteResult(invokedCommand, id, "enable", ok, message, errCode);
        }

        /// <summary>
        /// Re-enables a shell verb by deleting the three flag values that DisableShell writes. The
        /// key is opened outside a using block so the null case can branch first; the later using
        /// block disposes it.
        /// </summary>
        private static bool EnableShell(ItemResolver.ResolvedTarget target)
        {
            try
            {
                // 检查主路径是否可写来判断当前状态
                var key = RegistryHelper.OpenWritable(target.RegPath);
                if (key == null)
                {
                    // 主路径不可写 → 仅对 CCleanClean 尝试重新创建
                    if (target.Id == CCleanCleanId && CreateCCleanCleanKey())
                        return true;
                    return false;
                }
                using (key)
                {
                    // 主路径可写 → 清除禁用标志
                    RegistryHelper.DeleteValue(key, "HideBasedOnVelocityId");
                    RegistryHelper.DeleteValue(key, "LegacyDisable");
                    RegistryHelper.DeleteValue(key, "ProgrammaticAccessOnly");
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Identifies the executable by its embedded version info rather than by its file name. Any
        /// exception while reading that info counts as no match.
        /// </summary>
        private static bool LooksLikeProductExe(string exePath)
        {
            try
            {
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                return string.Equals(info.OriginalFilename, ProductInternalName, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(info.InternalName, ProductInternalName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static string FindProductExePath(string cliExeDir)
        {
            var searchDirs = new[] { cliExeDir, Path.GetDirectoryName(cliExeDir) };
            foreach (var dir in searchDirs)
            {
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    string[] exeFiles;
                    // A directory that cannot be listed is skipped rather than ending the search.
                    try { exeFiles = Directory.GetFiles(dir, "*.exe"); } catch { continue; }
                    foreach (var exe in exeFiles)
                    {
                        if (LooksLikeProductExe(exe))
                            return exe;
                    }
                }
            }
            foreach (var dir in searchDirs)
            {
                if (!string.IsNullOrEmpty(dir))
                {
                    foreach (var name in ProductExeNames)
                    {
                        var candidate = Path.Combine(dir, name);
                        if (File.Exists(candidate))
                            return candidate;
                    }
                }
            }
            return Path.Combine(cliExeDir, ProductExeNames[0]);
        }

        /// <summary>
        /// Recreates the CCleanClean key under Directory\shell with a display name, an icon from
        /// the executable's resource index 0, and a command subkey. Returns false when the assembly
        /// location has no directory or when either key cannot be created.
        /// </summary>
        private static bool CreateCCleanCleanKey()
        {
            try
            {
                string cliExeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(cliExeDir))
                    return false;

                string exePath = FindProductExePath(cliExeDir);

                const string keyPath = @"HKEY_CLASSES_ROOT\Directory\shell\CCleanClean";
                using (var key = RegistryHelper.CreateWritable(keyPath))
                {
                    if (key == null)
                        return false;

                    key.SetValue("MUIVerb", "一键清理垃圾");
                    key.SetValue("Icon", exePath + ",0");
                    key.SetValue("MultiSelectModel", "Document");

                    using (var cmdKey = key.CreateSubKey("command"))
                    {
                        if (cmdKey == null)
                            return false;
                        // The empty value name sets the key's default value. The exe path and %1
                        // are quoted, so paths containing spaces stay single arguments.
                        cmdKey.SetValue("", "\"" + exePath + "\" --scan-folder \"%1\"");
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reverse of DisableShellEx: if the enabled key exists, delete any disabled copy and
        /// succeed; otherwise move the disabled key back with MoveChildKey. Existence is tested by
        /// a writable open, so an existing but unwritable enabled key leads to a move attempt.
        /// </summary>
        private static bool EnableShellEx(ItemResolver.ResolvedTarget target)
        {
            try
            {
                string disParentPath = RegistryHelper.GetParentPath(target.RegPathDisabled);
                string disLeaf = RegistryHelper.GetLeafName(target.RegPathDisabled);
                string mainParentPath = RegistryHelper.GetParentPath(target.RegPath);
                string mainLeaf = RegistryHelper.GetLeafName(target.RegPath);

                bool enabledExists;
                using (var enabledKey = RegistryHelper.OpenWritable(target.RegPath))
                    enabledExists = enabledKey != null;
                if (enabledExists)
                {
                    // 主路径已存在 → 清理禁用副本
                    using (var parent = RegistryHelper.OpenWritable(disParentPath))
                    {
                        if (parent != null && RegistryHelper.HasSubKey(parent, disLeaf))
                            parent.DeleteSubKeyTree(disLeaf);
                    }
                    return true;
                }

                // 主路径不可写 → 从禁用位置移动回来
                return RegistryHelper.MoveChildKey(disParentPath, disLeaf, mainParentPath, mainLeaf);
            }
            catch { return false; }
        }

        /// <summary>
        /// Sets the attributes to Normal, which clears Hidden along with every other attribute:
        /// ReadOnly|Hidden becomes Normal, not ReadOnly.
        /// </summary>
        private static bool EnableFile(ItemResolver.ResolvedTarget target)
        {
            try
            {
                if (!File.Exists(target.FilePath))
                    return false;

                // 重置文件属性即可启用
                File.SetAttributes(target.FilePath, FileAttributes.Normal);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mirrors DisableShellNew inside one parent. If the enabled name exists, any disabled
        /// leftover is removed; otherwise the disabled child is copied recursively to the enabled
        /// name, then deleted. A missing parent, or neither name present, returns false.
        /// </summary>
        private static bool EnableShellNew(ItemResolver.ResolvedTarget target)
        {
            string parentPath = RegistryHelper.GetParentPath(target.RegPath);
            string disabledLeaf = RegistryHelper.GetLeafName(target.RegPathDisabled);
            string enabledLeaf = RegistryHelper.GetLeafName(target.RegPath);

            try
            {
                using (var parent = RegistryHelper.OpenWritable(parentPath))
                {
                    if (parent == null)
                        return false;

                    // 目标名已存在（被启用） → 清理禁用残留
                    if (RegistryHelper.HasSubKey(parent, enabledLeaf))
                    {
                        if (RegistryHelper.HasSubKey(parent, disabledLeaf))
                            parent.DeleteSubKeyTree(disabledLeaf);
                        return true;
                    }

                    // 禁用名存在 → 拷贝到启用名
                    if (!RegistryHelper.HasSubKey(parent, disabledLeaf))
                        return false;

                    using (var src = parent.OpenSubKey(disabledLeaf))
                    {
                        if (src == null)
                            return false;

                        using (var dst = parent.CreateSubKey(enabledLeaf))
                        {
                            if (dst == null)
                                return false;

                            CopyKeyRecursive(src, dst);
                        }
                    }

                    parent.DeleteSubKeyTree(disabledLeaf);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the NoOpenWith value that DisableOpenWith adds. Success depends only on opening
        /// the key and on DeleteValue not throwing.
        /// </summary>
        private static bool EnableOpenWith(ItemResolver.ResolvedTarget target)
        {
            try
            {
                using (var key = RegistryHelper.OpenWritable(target.RegPath))
                {
                    if (key == null)
                        return false;
                    RegistryHelper.DeleteValue(key, "NoOpenWith");
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes KeyName from each blocked-list path that opens, and never creates keys. A path
        /// counts as a success as soon as it opens: with two paths where one opens without the
        /// value, the result is still true.
        /// </summary>
        private static bool EnableGuidBlocked(ItemResolver.ResolvedTarget target)
        {
            bool anySuccess = false;
            foreach (var blockedPath in RegistryHelper.GuidBlockedPaths)
            {
                try
                {
                    using (var key = RegistryHelper.OpenWritable(blockedPath))
                    {
                        if (key == null) continue;
                        anySuccess = true;
                        // The value is read first, so DeleteValue is called only when the name is
                        // present.
                        if (key.GetValue(target.KeyName) != null)
                            RegistryHelper.DeleteValue(key, target.KeyName);
                    }
                }
                catch { /* 某路径不可访问不影响整体结果 */ }
            }
            return anySuccess;
        }

        /// <summary>
        /// Same scheme as EnableShellEx, applied to ie items.
        /// </summary>
        private static bool EnableIE(ItemResolver.ResolvedTarget target)
        {
            try
            {
                string enabledParentPath = RegistryHelper.GetParentPath(target.RegPath);
                string enabledLeaf = RegistryHelper.GetLeafName(target.RegPath);
                string disabledParentPath = RegistryHelper.GetParentPath(target.RegPathDisabled);
                string disabledLeaf = RegistryHelper.GetLeafName(target.RegPathDisabled);

                // enabled key exists → clean up disabled variant
                bool enabledExists;
                using (var enabledKey = RegistryHelper.OpenWritable(target.RegPath))
                    enabledExists = enabledKey != null;
                if (enabledExists)
                {
                    using (var parent = RegistryHelper.OpenWritable(disabledParentPath))
                    {
                        if (parent != null && RegistryHelper.HasSubKey(parent, disabledLeaf))
                            parent.DeleteSubKeyTree(disabledLeaf);
                    }
                    return true;
                }

                // enabled key was removed, move disabled variant back to enabled location
                return RegistryHelper.MoveChildKey(
                    disabledParentPath, disabledLeaf,
                    enabledParentPath, enabledLeaf);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds an enhancemenus item from scanner data, since disabling deleted it.
        /// "shellex.Name" writes a ContextMenuHandlers entry with the found GUID; "shell.Name"
        /// rewrites the item from its XmlNode under groupPath\shell\Name. A scanner miss, or any
        /// other KeyName including null, returns false.
        /// </summary>
        private static bool EnableEnhanceMenus(ItemResolver.ResolvedTarget target)
        {
            var keyName = target.KeyName ?? "";

            // ────── shellex 项 ──────
            if (keyName.StartsWith("shellex.", StringComparison.OrdinalIgnoreCase))
            {
                var originalName = keyName.Substring("shellex.".Length);
                string guid, groupPath;
                if (!EnhanceMenusScanner.TryFindShellExGuid(originalName, out guid, out groupPath))
                    return false;
                // With originalName Foo and group path G, the written path is
                // G\shellex\ContextMenuHandlers\Foo.
                return EnhanceMenusWriter.WriteShellExItem(
                    groupPath + @"\shellex\ContextMenuHandlers\" + originalName, guid);
            }

            // ────── shell 项 ──────
            if (keyName.StartsWith("shell.", StringComparison.OrdinalIgnoreCase))
            {
                var itemName = keyName.Substring("shell.".Length);
                XmlNode itemNode;
                string groupPath;
                if (!EnhanceMenusScanner.TryFindShellItemNode(itemName, out itemNode, out groupPath))
                    return false;
                var writePath = groupPath + @"\shell\" + itemName;
                return EnhanceMenusWriter.WriteShellItem(itemNode, writePath);
            }

            return false;
        }

        // ============================================================
        // Helpers
        // ============================================================

        private static void CopyKeyRecursive(RegistryKey source, RegistryKey dest)
        {
            // Works the same way as DisableCommand's helper: values first with their original
            // kinds, then each readable subkey recursively; unreadable subkeys are skipped.
            foreach (var valueName in source.GetValueNames())
            {
                // Unexpanded, so a REG_EXPAND_SZ value keeps its %vars%.
                var value = source.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                var kind = source.GetValueKind(valueName);
                dest.SetValue(valueName, value, kind);
            }
            foreach (var subKeyName in source.GetSubKeyNames())
            {
                using (var srcChild = source.OpenSubKey(subKeyName))
                {
                    if (srcChild == null) continue;
                    using (var dstChild = dest.CreateSubKey(subKeyName))
                    {
                        CopyKeyRecursive(srcChild, dstChild);
                    }
                }
            }
        }

        /// <summary>
        /// Used for success and handled failures; Run passes "enable" as the action.
        /// </summary>
        private static string WriteResult(string invokedCommand, string id, string action,
            bool ok, string message, int errorCode)
        {
            var json = new JsonWriter();
            json.BeginObject();
            json.Property("command", invokedCommand);
            json.Property("ok", ok);
            json.Property("id", id);
            json.Property("action", action);
            json.Property("message", message);
            json.Property("errorCode", errorCode);
            json.EndObject();
            return json.ToString();
        }

        /// <summary>
        /// Error shape for unsupported types: action is fixed to "enable", and the text goes in an
        /// error property instead of message.
        /// </summary>
        private static string WriteError(string invokedCommand, string id, string error, int errorCode)
        {
            var json = new JsonWriter();
            json.BeginObject();
            json.Property("command", invokedCommand);
            json.Property("ok", false);
            json.Property("id", id);
            json.Property("action", "enable");
            json.Property("error", error);
            json.Property("errorCode", errorCode);
            json.EndObject();
            return json.ToString();
        }
    }
}

/*
 * Turns off one context-menu item by resolving its id to a target and applying a change chosen by
 * the target type. Shell keys get flag values written; shellEx, shellnew and ie keys are moved to
 * their disabled location; sendto and winx files are hidden; a GUID is added to the blocked lists;
 * an enhancemenus entry is deleted. RunOne returns a Result record, so both the single-item Run
 * and the batch command can use it, and Run wraps that record in JSON. The Disable* helpers report
 * failure as false, which RunOne maps to a message and an error code.
 */
using System;
using System.IO;
using Microsoft.Win32;
using CxMenuCli.Models;
using CxMenuCli.Services;

namespace CxMenuCli.Commands
{
    public static class DisableCommand
    {
        /// <summary>
        /// Keys under this path still get ProgrammaticAccessOnly but not LegacyDisable. The match
        /// is a case-insensitive prefix test, so subkeys of this path are covered as well.
        /// </summary>
        private const string OpenInNewWindowPath = @"HKEY_CLASSES_ROOT\Folder\shell\opennewwindow";

        /// <summary>
        /// Outcome of disabling one id. ErrorCode stays 0 on success, and Message carries the text
        /// shown to the user.
        /// </summary>
        public class Result
        {
            public string Id;
            public bool Ok;
            public string Message;
            public int ErrorCode;
        }

        /// <summary>
        /// Returns a Result instead of throwing on resolution errors, so a batch can continue past
        /// a bad id. With a non-null regPathOverride the resolver is skipped, and the path is
        /// treated as a shell key whose enabled and disabled paths are the same.
        /// </summary>
        public static Result RunOne(string id, string regPathOverride)
        {
            ItemResolver.ResolvedTarget target;
            try
            {
                target = regPathOverride != null
                    ? new ItemResolver.ResolvedTarget { Id = id, Type = "shell", RegPath = regPathOverride, RegPathDisabled = regPathOverride, IsShellType = true }
                    : ItemResolver.Resolve(id);
            }
            catch (CxMenuException ex)
            {
                // A CxMenuException from resolution becomes a failed Result carrying its message
                // and numeric code; other exception types are not caught here.
                return new Result { Id = id, Ok = false, Message = ex.Message, ErrorCode = (int)ex.Code };
            }

            bool ok;
            string message = null;
            int errCode = 0;

            // Each case sets ok, message and errCode together. The file-based types report
            // FileNotFound on failure, and all the registry-based types report PermissionDenied.
            switch (target.Type)
            {
                case "shell":
                    ok = DisableShell(target);
                    message = ok ? "已禁用" : "禁用失败，请以管理员身份运行";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "shellEx":
                    ok = DisableShellEx(target);
                    message = ok ? "已禁用" : "禁用失败，请以管理员身份运行";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "sendto":
                case "winx":
                    ok = DisableFile(target);
                    message = ok ? "已禁用" : "禁用失败，文件不存在或无法访问";
                    if (!ok) errCode = (int)CxMenuErrorCode.FileNotFound;
                    break;

                case "shellnew":
                    ok = DisableShellNew(target);
                    message = ok ? "已禁用" : "禁用失败，请以管理员身份运行";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "openwith":
                    ok = DisableOpenWith(target);
                    message = ok ? "已禁用" : "禁用失败，请以管理员身份运行";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "guidblocked":
                    ok = DisableGuidBlocked(target);
                    message = ok ? "已加入屏蔽列表" : "禁用失败，请以管理员身份运行";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "ie":
                    ok = DisableIE(target);
                    message = ok ? "已禁用" : "禁用失败";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "enhancemenus":
                    ok = DisableEnhanceMenus(target);
                    message = ok ? "已禁用" : "禁用失败";
                    if (!ok) errCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                default:
                    // An unknown type returns at once, so no Disable* helper runs, and the code is
                    // UnsupportedType.
                    return new Result { Id = id, Ok = false, Message = "不支持的菜单类型: " + target.Type, ErrorCode = (int)CxMenuErrorCode.UnsupportedType };
            }

            return new Result { Id = id, Ok = ok, Message = message, ErrorCode = errCode };
        }

        /// <summary>
        /// Single-item entry point; the JSON action field is fixed to "disable".
        /// </summary>
        public static string Run(string id, string regPathOverride, string invokedCommand)
        {
            var r = RunOne(id, regPathOverride);
            return WriteResult(invokedCommand, id, "disable", r.Ok, r.Message, r.ErrorCode);
        }

        /// <summary>
        /// Disables a shell verb in place by writing flag values on its key rather than moving the
        /// key. Returns false when the key cannot be opened for writing or when a SetValue throws.
        /// </summary>
        private static bool DisableShell(ItemResolver.ResolvedTarget target)
        {
            try
            {
                using (var key = RegistryHelper.OpenWritable(target.RegPath))
                {
                    if (key == null)
                        return false;

                    // HideBasedOnVelocityId is written only when RegistryHelper's version check is
                    // true. EnableShell deletes all three values again.
                    if (RegistryHelper.IsWin10_1703OrGreater())
                        key.SetValue("HideBasedOnVelocityId", 0x639bc8, RegistryValueKind.DWord);

                    if (!target.RegPath.StartsWith(OpenInNewWindowPath, StringComparison.OrdinalIgnoreCase))
                        key.SetValue("LegacyDisable", "", RegistryValueKind.String);

                    key.SetValue("ProgrammaticAccessOnly", "", RegistryValueKind.String);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Disables by relocating the whole key from RegPath to RegPathDisabled through
        /// RegistryHelper.MoveChildKey. If the disabled copy already exists, it only deletes any
        /// leftover enabled key and succeeds, so disabling twice neither fails nor duplicates data.
        /// </summary>
        private static bool DisableShellEx(ItemResolver.ResolvedTarget target)
        {
            try
            {
                string enabledParentPath = RegistryHelper.GetParentPath(target.RegPath);
                string enabledLeaf = RegistryHelper.GetLeafName(target.RegPath);
                string disabledParentPath = RegistryHelper.GetParentPath(target.RegPathDisabled);
                string disabledLeaf = RegistryHelper.GetLeafName(target.RegPathDisabled);

                // 禁用路径已存在 → 清理主路径残留（幂等）
                bool disabledExists;
                // Existence is probed by a writable open. A disabled key that exists but cannot be
                // opened for writing therefore counts as absent, and the move is attempted.
                using (var disabledKey = RegistryHelper.OpenWritable(target.RegPathDisabled))
                    disabledExists = disabledKey != null;
                if (disabledExists)
                {
                    using (var parent = RegistryHelper.OpenWritable(enabledParentPath))
                    {
                        if (parent != null && RegistryHelper.HasSubKey(parent, enabledLeaf))
                            parent.DeleteSubKeyTree(enabledLeaf);
                    }
                    return true;
                }

                // 主路径 → 禁用路径
                return RegistryHelper.MoveChildKey(
                    enabledParentPath, enabledLeaf,
                    disabledParentPath, disabledLeaf);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Disables a sendto or winx entry by adding the Hidden attribute to its file. A missing
        /// file returns false, which RunOne reports as FileNotFound; a file with ReadOnly becomes
        /// ReadOnly|Hidden.
        /// </summary>
        private static bool DisableFile(ItemResolver.ResolvedTarget target)
        {
            try
            {
                if (!File.Exists(target.FilePath))
                    return false;

                FileAttributes attrs = File.GetAttributes(target.FilePath);

                if ((attrs & FileAttributes.Hidden) != 0)
                    return true; // 已经是禁用状态

                // 追加 Hidden，保留 ReadOnly / System 原值
                File.SetAttributes(target.FilePath, attrs | FileAttributes.Hidden);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Renames a child key within one parent by copying it recursively to the disabled name and
        /// then deleting the original. Only the leaf of RegPathDisabled is used, so both names are
        /// assumed to share RegPath's parent.
        /// </summary>
        private static bool DisableShellNew(ItemResolver.ResolvedTarget target)
        {
            string parentPath = RegistryHelper.GetParentPath(target.RegPath);
            string enabledChild = RegistryHelper.GetLeafName(target.RegPath);
            string disabledChild = RegistryHelper.GetLeafName(target.RegPathDisabled);

            try
            {
                using (var parent = RegistryHelper.OpenWritable(parentPath))
                {
                    if (parent == null)
                        return false;

                    // 已禁用，清理主路径残留（幂等）
                    if (RegistryHelper.HasSubKey(parent, disabledChild))
                    {
                        if (RegistryHelper.HasSubKey(parent, enabledChild))
                            parent.DeleteSubKeyTree(enabledChild);
                        return true;
                    }

                    // Neither name is present, so there is nothing to disable; this is reported as
                    // a failure.
                    if (!RegistryHelper.HasSubKey(parent, enabledChild))
                        return false;

                    using (var src = parent.OpenSubKey(enabledChild))
                    {
                        if (src == null)
                            return false;

                        using (var dst = parent.CreateSubKey(disabledChild))
                        {
                            if (dst == null)
                                return false;

                            CopyKeyRecursive(src, dst);
                        }
                    }

                    // Reached only when the copy did not throw, so the data already exists under
                    // the disabled name before the original is removed.
                    parent.DeleteSubKeyTree(enabledChild);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Disables by adding an empty NoOpenWith string value on the target key; EnableOpenWith
        /// removes that same value.
        /// </summary>
        private static bool DisableOpenWith(ItemResolver.ResolvedTarget target)
        {
            try
            {
                using (var key = RegistryHelper.OpenWritable(target.RegPath))
                {
                    if (key == null)
                        return false;

                    key.SetValue("NoOpenWith", "", RegistryValueKind.String);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the item's KeyName as an empty string value into every path in
        /// RegistryHelper.GuidBlockedPaths. Succeeds if at least one path was written: with two
        /// paths where one throws, the result is still true.
        /// </summary>
        private static bool DisableGuidBlocked(ItemResolver.ResolvedTarget target)
        {
            bool anySuccess = false;
            foreach (var blockedPath in RegistryHelper.GuidBlockedPaths)
            {
                try
                {
                    // OpenWritable is tried first, and CreateWritable runs only when it returns
                    // null. A null from both skips that path.
                    using (var key = RegistryHelper.OpenWritable(blockedPath)
                                  ?? RegistryHelper.CreateWritable(blockedPath))
                    {
                        if (key == null) continue;
                        key.SetValue(target.KeyName, "", RegistryValueKind.String);
                        anySuccess = true;
                    }
                }
                catch { /* 某路径不可访问不影响整体结果 */ }
            }
            return anySuccess;
        }

        /// <summary>
        /// Same relocation scheme as DisableShellEx: if a disabled key exists, remove any enabled
        /// leftover; otherwise move RegPath's key to RegPathDisabled.
        /// </summary>
        private static bool DisableIE(ItemResolver.ResolvedTarget target)
        {
            try
            {
                string enabledParentPath = RegistryHelper.GetParentPath(target.RegPath);
                string enabledLeaf = RegistryHelper.GetLeafName(target.RegPath);
                string disabledParentPath = RegistryHelper.GetParentPath(target.RegPathDisabled);
                string disabledLeaf = RegistryHelper.GetLeafName(target.RegPathDisabled);

                bool disabledExists;
                using (var disabledKey = RegistryHelper.OpenWritable(target.RegPathDisabled))
                    disabledExists = disabledKey != null;
                if (disabledExists)
                {
                    using (var parent = RegistryHelper.OpenWritable(enabledParentPath))
                    {
                        if (parent != null && RegistryHelper.HasSubKey(parent, enabledLeaf))
                            parent.DeleteSubKeyTree(enabledLeaf);
                    }
                    return true;
                }

                return RegistryHelper.MoveChildKey(
                    enabledParentPath, enabledLeaf,
                    disabledParentPath, disabledLeaf);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Disabling an enhancemenus item deletes its registry data instead of hiding it, and
        /// EnableEnhanceMenus rebuilds it from scanner data. A KeyName "shellex.Foo" is stripped to
        /// "Foo"; when the scanner finds a non-empty GUID for it, the entry is deleted by GUID
        /// under the found group path. In every other case, including a null KeyName,
        /// target.RegPath is deleted.
        /// </summary>
        private static bool DisableEnhanceMenus(ItemResolver.ResolvedTarget target)
        {
            var keyName = target.KeyName ?? "";

            if (keyName.StartsWith("shellex.", StringComparison.OrdinalIgnoreCase))
            {
                // 找到 GUID 与分组路径 → 按 GUID 删除
                var originalName = keyName.Substring("shellex.".Length);
                string guid, groupPath;
                if (EnhanceMenusScanner.TryFindShellExGuid(originalName, out guid, out groupPath)
                    && !string.IsNullOrEmpty(guid))
                    return RemoveCommand.DeleteEnhanceShellExByGuid(groupPath, originalName, guid);
                // 找不到 GUID → 回退到直接删
                return RemoveCommand.DeleteRegistryKey(target.RegPath);
            }
            return RemoveCommand.DeleteRegistryKey(target.RegPath);
        }

        // ============================================================
        // Helpers
        // ============================================================

        private static void CopyKeyRecursive(RegistryKey source, RegistryKey dest)
        {
            // Copies values first, then recurses depth-first into each subkey, creating a matching
            // subkey under dest; each value keeps its original RegistryValueKind.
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
                    // A subkey that cannot be opened is skipped, so the copy can be partial
                    // without raising an error.
                    if (srcChild == null) continue;
                    using (var dstChild = dest.CreateSubKey(subKeyName))
                    {
                        CopyKeyRecursive(srcChild, dstChild);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the single-item JSON reply with the properties command, ok, id, action, message
        /// and errorCode in that order.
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
    }
}

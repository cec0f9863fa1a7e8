/*
 * Deletes a resolved context-menu item and returns the outcome as JSON. Run resolves the id, or
 * builds a shell-type target from an explicit path, then dispatches on the item type. Depending on
 * the type, it deletes a registry key, deletes a file, removes a value from the blocked-GUID
 * lists, or searches shell extension handlers by GUID. Each helper swallows its own exceptions and
 * reports success as a bool, which Run maps to a message and error code. Resolution failures and
 * unknown types go out through WriteError instead.
 */
using System;
using CxMenuCli.Models;
using CxMenuCli.Services;

namespace CxMenuCli.Commands {

    public static class RemoveCommand {

        public static string Run(string id, string regPathOverride, bool force, string invokedCommand) {
            ItemResolver.ResolvedTarget target;
            try {
                // An explicit path is always treated as a shell item, with the same path as both
                // the live and disabled location, and the id is not looked up.
                if (regPathOverride != null) {
                    target = new ItemResolver.ResolvedTarget {
                        Id = id,
                        Type = "shell",
                        RegPath = regPathOverride,
                        RegPathDisabled = regPathOverride,
                        IsShellType = true
                    };
                } else {
                    target = ItemResolver.Resolve(id);
                }
            } catch (CxMenuException ex) {
                return WriteError(invokedCommand, id, ex.Message, (int)ex.Code);
            }

            bool ok = false;
            string message = null;
            int errorCode = 0;

            // A false result maps to PermissionDenied for every type except sendto and winx, which
            // map to FileNotFound. An unknown type returns early in the error shape, without a
            // message.
            switch (target.Type) {
                case "shell":
                    ok = DeleteRegistryKey(target.RegPath);
                    message = ok ? "已删除" : "删除失败，请以管理员身份运行";
                    if (!ok) errorCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "shellEx":
                    // The || short-circuits: the disabled path is tried only when the live key is
                    // missing or cannot be deleted, so at most one of the two is removed.
                    ok = DeleteRegistryKey(target.RegPath) ||
                         DeleteRegistryKey(target.RegPathDisabled);
                    message = ok ? "已删除" : "删除失败，请以管理员身份运行";
                    if (!ok) errorCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "sendto":
                case "winx":
                    ok = DeleteFile(target);
                    message = ok ? "已删除" : "删除失败，文件不存在或无法访问";
                    if (!ok) errorCode = (int)CxMenuErrorCode.FileNotFound;
                    break;

                case "shellnew":
                    ok = DeleteRegistryKey(target.RegPath) ||
                         DeleteRegistryKey(target.RegPathDisabled);
                    message = ok ? "已删除" : "删除失败，请以管理员身份运行";
                    if (!ok) errorCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "openwith":
                    ok = DeleteRegistryKey(target.RegPath);
                    message = ok ? "已删除" : "删除失败，请以管理员身份运行";
                    if (!ok) errorCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "guidblocked":
                    ok = DeleteGuidBlockedValue(target);
                    message = ok ? "已从屏蔽列表删除" : "删除失败，请以管理员身份运行";
                    if (!ok) errorCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "ie":
                    ok = DeleteRegistryKey(target.RegPath) ||
                         DeleteRegistryKey(target.RegPathDisabled);
                    message = ok ? "已删除" : "删除失败";
                    if (!ok) errorCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                case "enhancemenus":
                    ok = DeleteEnhanceMenusTarget(target);
                    message = ok ? "已删除" : "删除失败";
                    if (!ok) errorCode = (int)CxMenuErrorCode.PermissionDenied;
                    break;

                default:
                    return WriteError(invokedCommand, id, "不支持的菜单类型: " + target.Type, (int)CxMenuErrorCode.UnsupportedType);
            }

            return WriteResult(invokedCommand, id, "remove", ok, message, errorCode);
        }

        /// <summary>
        /// Splits the path into parent and leaf, opens the parent for writing through
        /// RegistryHelper, and deletes the leaf. It returns false instead of throwing for an empty
        /// path, an empty parent or leaf, an unopenable parent, a missing leaf, or any exception.
        /// That lets callers chain attempts with ||.
        /// </summary>
        public static bool DeleteRegistryKey(string fullRegPath) {
            if (string.IsNullOrEmpty(fullRegPath)) return false;

            try {
                string parentPath = RegistryHelper.GetParentPath(fullRegPath);
                string leaf = RegistryHelper.GetLeafName(fullRegPath);
                if (string.IsNullOrEmpty(parentPath) || string.IsNullOrEmpty(leaf)) return false;

                using (Microsoft.Win32.RegistryKey parent = RegistryHelper.OpenWritable(parentPath)) {
                    if (parent == null) return false;
                    // The leaf is matched without regard to case, as the registry matches names.
                    bool exists = RegistryHelper.HasSubKey(parent, leaf);
                    if (!exists) return false;
                    // DeleteSubKeyTree removes every descendant too, so keys nested under the item
                    // go with it.
                    parent.DeleteSubKeyTree(leaf);
                    return true;
                }
            } catch {
                return false;
            }
        }

        private static bool DeleteEnhanceMenusTarget(ItemResolver.ResolvedTarget target) {
            // A key name like "shellex.Foo" yields the handler key "Foo", which is looked up for
            // its GUID and group. When no GUID is found, or for any other name, the target's own
            // RegPath is deleted.
            string keyName = target.KeyName ?? "";
            if (keyName.StartsWith("shellex.", StringComparison.OrdinalIgnoreCase)) {
                string handlerKey = keyName.Substring("shellex.".Length);
                string groupPath, guid;
                if (EnhanceMenusScanner.TryFindShellExGuid(handlerKey, out guid, out groupPath) && !string.IsNullOrEmpty(guid)) {
                    return DeleteEnhanceShellExByGuid(groupPath, handlerKey, guid);
                }
                return DeleteRegistryKey(target.RegPath);
            }
            return DeleteRegistryKey(target.RegPath);
        }

        /// <summary>
        /// Removes every handler subkey under the group whose GUID matches guidText and returns
        /// true if at least one was deleted. When guidText does not parse as a GUID, it instead
        /// deletes the single key named handlerKey under shellex\ContextMenuHandlers.
        /// </summary>
        public static bool DeleteEnhanceShellExByGuid(string groupRegPath, string handlerKey, string guidText) {
            Guid shellExGuid;
            if (!Guid.TryParse(guidText, out shellExGuid)) {
                return DeleteRegistryKey(groupRegPath + "\\shellex\\ContextMenuHandlers\\" + handlerKey);
            }

            bool deleted = false;
            // Both folder names are scanned in turn, so a matching handler is removed from either
            // or both.
            string[] folderNames = new[] { "ContextMenuHandlers", "-ContextMenuHandlers" };
            foreach (string folderName in folderNames) {
                string path = groupRegPath + "\\shellex\\" + folderName;
                // An exception inside one folder abandons the rest of that folder but still lets
                // the other folder be scanned, and deletions already made still count.
                try {
                    using (Microsoft.Win32.RegistryKey folderKey = RegistryHelper.OpenWritable(path)) {
                        if (folderKey == null) continue;
                        foreach (string subName in folderKey.GetSubKeyNames()) {
                            string defaultValue;
                            using (Microsoft.Win32.RegistryKey subKey = folderKey.OpenSubKey(subName)) {
                                defaultValue = subKey == null ? null : subKey.GetValue(null) as string;
                            }

                            Guid currentGuid;
                            // A subkey matches if its default value parses to the GUID, or failing
                            // that, if its own name does. Comparison is on parsed Guid values, so
                            // "{ABC…}" and "abc…" are equal.
                            bool matched = Guid.TryParse(defaultValue, out currentGuid) && currentGuid.Equals(shellExGuid);
                            if (!matched) {
                                if (Guid.TryParse(subName, out currentGuid)) {
                                    matched = currentGuid.Equals(shellExGuid);
                                }
                            }

                            if (matched) {
                                // Deleting inside the loop does not disturb it, because
                                // GetSubKeyNames returned an array fetched beforehand.
                                folderKey.DeleteSubKeyTree(subName);
                                deleted = true;
                            }
                        }
                    }
                } catch {
                }
            }

            return deleted;
        }

        /// <summary>
        /// Returns false both for a missing file and for any delete error; a null FilePath makes
        /// File.Exists return false.
        /// </summary>
        private static bool DeleteFile(ItemResolver.ResolvedTarget target) {
            try {
                if (!System.IO.File.Exists(target.FilePath)) return false;
                System.IO.File.Delete(target.FilePath);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Removes the value named KeyName from every blocked-GUID location that holds it, and
        /// succeeds if at least one removal happened. Locations that cannot be opened, lack the
        /// value, or throw are skipped.
        /// </summary>
        private static bool DeleteGuidBlockedValue(ItemResolver.ResolvedTarget target) {
            bool any = false;
            foreach (string blockedPath in RegistryHelper.GuidBlockedPaths) {
                try {
                    using (Microsoft.Win32.RegistryKey key = RegistryHelper.OpenWritable(blockedPath)) {
                        if (key == null) continue;
                        if (key.GetValue(target.KeyName) == null) continue;
                        key.DeleteValue(target.KeyName, false);
                        any = true;
                    }
                } catch {
                }
            }
            return any;
        }

        /// <summary>
        /// Unlike WriteError, this always writes message and never an error property.
        /// </summary>
        private static string WriteResult(string invokedCommand, string id, string action, bool ok, string message, int errorCode) {
            var w = new JsonWriter();
            w.BeginObject();
            w.Property("command", invokedCommand);
            w.Property("ok", ok);
            w.Property("id", id);
            w.Property("action", action);
            w.Property("message", message);
            w.Property("errorCode", errorCode);
            w.EndObject();
            return w.ToString();
        }

        /// <summary>
        /// Writes error and no message; ok is always false and action is always "remove".
        /// </summary>
        private static string WriteError(string invokedCommand, string id, string error, int errorCode) {
            var w = new JsonWriter();
            w.BeginObject();
            w.Property("command", invokedCommand);
            w.Property("ok", false);
            w.Property("id", id);
            w.Property("action", "remove");
            w.Property("error", error);
            w.Property("errorCode", errorCode);
            w.EndObject();
            return w.ToString();
        }
    }
}

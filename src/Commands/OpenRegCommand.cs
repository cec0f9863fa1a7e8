/*
 * Opens the Windows Registry Editor at a menu item's registry key and reports the outcome as a
 * JSON object. Run takes the key path from the override or from ItemResolver and stores it as
 * Regedit's LastKey under HKCU. It then closes any running regedit and starts a new one. Every
 * path out of Run, success or failure, returns the string built by WriteResult.
 */
using System;
using System.Diagnostics;
using CxMenuCli.Models;
using CxMenuCli.Services;

namespace CxMenuCli.Commands {

    public static class OpenRegCommand {

        public static string Run(string id, string regPathOverride, string invokedCommand) {
            // An explicit path skips resolution entirely, so id is then only echoed in the output.
            string regPath = regPathOverride;
            if (regPath == null) {
                ItemResolver.ResolvedTarget target;
                try {
                    target = ItemResolver.Resolve(id);
                } catch (CxMenuException ex) {
                    return WriteResult(invokedCommand, id, false, null, ex.Message, (int)ex.Code);
                }
                regPath = target.RegPath;
                // A resolved item with no registry path stops here with NoRegistryLocation; the
                // message names sendto and winx as file-system items.
                if (string.IsNullOrEmpty(regPath)) {
                    return WriteResult(invokedCommand, id, false, null, "该类型没有对应的注册表位置（sendto/winx 是文件系统项）", (int)CxMenuErrorCode.NoRegistryLocation);
                }
            }

            try {
                // The root token is read before LastKey is overwritten below, so it reuses
                // whatever prefix the existing value carries.
                string root = GetComputerRootToken();
                // Running instances are closed before the write, so the regedit started below is a
                // fresh process.
                CloseExistingRegedit();

                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Applets\\Regedit")) {
                    if (key == null) {
                        return WriteResult(invokedCommand, id, false, null, "无法写入 Regedit\\LastKey", (int)CxMenuErrorCode.PermissionDenied);
                    }
                    // Example: root "Computer" and regPath "HKEY_CLASSES_ROOT\*\shell\foo" give
                    // "Computer\HKEY_CLASSES_ROOT\*\shell\foo".
                    key.SetValue("LastKey", root + "\\" + regPath, Microsoft.Win32.RegistryValueKind.String);
                }

                var psi = new ProcessStartInfo {
                    FileName = "regedit.exe",
                    UseShellExecute = true
                };
                // A failure to start the process falls to the catch below and is reported with the
                // Exception code.
                Process.Start(psi);

                return WriteResult(invokedCommand, id, true, "已在注册表编辑器中定位", null, 0);
            } catch (Exception ex) {
                return WriteResult(invokedCommand, id, false, null, "打开注册表失败: " + ex.Message, (int)CxMenuErrorCode.Exception);
            }
        }

        /// <summary>
        /// Returns the text before the first backslash of the current LastKey, e.g. "Computer" from
        /// "Computer\HKEY_CURRENT_USER\Software". If there is no backslash or it is the first
        /// character, the whole value is returned. A missing or empty value, or any read error,
        /// gives "Computer".
        /// </summary>
        private static string GetComputerRootToken() {
            try {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Applets\\Regedit")) {
                    string last = key == null ? null : key.GetValue("LastKey") as string;
                    if (!string.IsNullOrEmpty(last)) {
                        int idx = last.IndexOf('\\');
                        return idx > 0 ? last.Substring(0, idx) : last;
                    }
                }
            } catch {
            }
            return "Computer";
        }

        private static void CloseExistingRegedit() {
            // Each process is killed and awaited for up to two seconds. A failure on one process
            // is swallowed so the rest are still tried, and each handle is disposed either way.
            foreach (var proc in Process.GetProcessesByName("regedit")) {
                try {
                    proc.Kill();
                    proc.WaitForExit(2000);
                } catch {
                } finally {
                    proc.Dispose();
                }
            }
        }

        /// <summary>
        /// The error property appears only when error is non-null, while message is always written
        /// and is null on every failure path.
        /// </summary>
        private static string WriteResult(string invokedCommand, string id, bool ok, string message, string error, int errorCode) {
            var w = new JsonWriter();
            w.BeginObject();
            w.Property("command", invokedCommand);
            w.Property("ok", ok);
            w.Property("id", id);
            w.Property("action", "openreg");
            w.Property("message", message);
            if (error != null) w.Property("error", error);
            w.Property("errorCode", errorCode);
            w.EndObject();
            return w.ToString();
        }
    }
}

/*
 * Builds the menu items of one registry shell scene. First come the verbs under the scene's shell
 * key, scanned recursively so that cascading verbs carry their sub-verbs. Then come the context
 * menu handlers under its shellex key, read first from the enabled folder and then from the
 * disabled one. Both reads share one case-insensitive set of names, so a handler present in both
 * folders is reported once, as enabled. Names, executable paths and icons come from the verb's own
 * values or, for handlers, from the CLSID the handler points to.
 */
using System;
using System.Collections.Generic;
using CxMenuCli.Models;

namespace CxMenuCli.Services
{
    /// <summary>
    /// Shell 场景扫描：HKCR 下各场景 shell 子键中的命令（verb），
    /// 以及 shellex\ContextMenuHandlers（启用）与 -ContextMenuHandlers（禁用）中的处理程序。
    /// </summary>
    public static class ShellScanner
    {
        /// <summary>
        /// Verbs come first, then handlers; a scene missing from either map adds nothing for it.
        /// </summary>
        public static List<MenuItem> Scan(string scene)
        {
            var items = new List<MenuItem>();

            string shellPath;
            if (SceneMapper.ShellScenes.TryGetValue(scene, out shellPath))
            {
                using (var shellKey = RegistryHelper.OpenClassesRoot(shellPath))
                {
                    if (shellKey != null)
                    {
                        // Each direct subkey is a verb, and its key name is also its id, e.g.
                        // "edit" in the file scene becomes "file::edit".
                        foreach (var keyName in shellKey.GetSubKeyNames())
                        {
                            var item = ScanVerb(scene, shellPath, keyName, keyName);
                            if (item != null) items.Add(item);
                        }
                    }
                }
            }

            string shellExPath;
            if (SceneMapper.ShellExScenes.TryGetValue(scene, out shellExPath))
            {
                // 同名处理程序只列一次：先扫启用的 ContextMenuHandlers，再扫禁用的 -ContextMenuHandlers
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                ScanHandlers(scene, shellExPath, true, seen, items);
                // The disabled path is the enabled one with "\ContextMenuHandlers" replaced,
                // case-sensitively, by "\-ContextMenuHandlers". Where that segment is absent, the
                // same folder is read again; every name is already in seen, so nothing is added
                // twice.
                ScanHandlers(scene, shellExPath.Replace("\\ContextMenuHandlers", "\\-ContextMenuHandlers"), false, seen, items);
            }

            return items;
        }

        /// <summary>
        /// idKey is the part of the Id after "::"; a cascading verb's own shell subkeys become its
        /// SubItems with ids "{key}\shell\{sub}", which ItemResolver turns back into their path.
        /// </summary>
        private static MenuItem ScanVerb(string scene, string parentPath, string keyName, string idKey)
        {
            var path = parentPath + "\\" + keyName;
            using (var key = RegistryHelper.OpenClassesRoot(path))
            {
                // A key that cannot be opened yields no item, and both callers drop the null.
                if (key == null) return null;

                // 显示名：MUIVerb，其次默认值（均可为 @dll,-id 间接字符串），再无则用键名
                var name = IndirectStringResolver.Resolve(RegistryHelper.GetStringValue(key, "MUIVerb"));
                if (string.IsNullOrEmpty(name))
                    name = IndirectStringResolver.Resolve(RegistryHelper.GetStringValue(key, null));
                if (string.IsNullOrEmpty(name))
                    name = keyName;

                string command;
                using (var cmdKey = key.OpenSubKey("command"))
                    command = RegistryHelper.GetStringValue(cmdKey, null);

                // The executable is pulled out of the command line, e.g. "\"/bin/ed\" \"%1\""
                // gives "/bin/ed" in the tests. It feeds both the classification and ItemFilePath.
                var targetPath = SourceClassifier.ExtractExecutablePath(command);

                string source;
                bool isThirdParty, isSystem;
                SourceClassifier.Classify(targetPath, keyName, out source, out isThirdParty, out isSystem);

                var item = new MenuItem
                {
                    Id = $"{scene}::{idKey}",
                    Type = "shell",
                    Scene = scene,
                    Name = name,
                    Command = command,
                    Enabled = !RegistryHelper.IsShellItemDisabled(key),
                    RegPath = RegistryHelper.ToFullPath(path),
                    Source = source,
                    IsThirdParty = isThirdParty,
                    IsSystem = isSystem,
                    IconLocation = RegistryHelper.GetStringValue(key, "Icon"),
                    ItemFilePath = targetPath,
                    SubCommands = RegistryHelper.GetStringValue(key, "SubCommands"),
                };

                // 级联菜单：自身 shell 子键下的命令作为子项
                using (var subShellKey = key.OpenSubKey("shell"))
                {
                    if (subShellKey != null)
                    {
                        foreach (var subName in subShellKey.GetSubKeyNames())
                        {
                            // Recursion follows nesting to any depth. Sub-verb "sub" of verb
                            // "menu" in the file scene gets id "file::menu\shell\sub" and a
                            // registry path ending in menu\shell\sub. Sub-items live only in
                            // SubItems and are never added to the list Scan returns.
                            var sub = ScanVerb(scene, path + "\\shell", subName, idKey + "\\shell\\" + subName);
                            if (sub != null) item.SubItems.Add(sub);
                        }
                    }
                }

                return item;
            }
        }

        private static void ScanHandlers(string scene, string handlersPath, bool enabled, HashSet<string> seen, List<MenuItem> items)
        {
            using (var handlersKey = RegistryHelper.OpenClassesRoot(handlersPath))
            {
                if (handlersKey == null) return;

                foreach (var keyName in handlersKey.GetSubKeyNames())
                {
                    // Add fails for a name already listed, ignoring case, so the copy in the
                    // enabled folder, scanned first, wins.
                    if (!seen.Add(keyName)) continue;

                    string guid;
                    using (var handlerKey = handlersKey.OpenSubKey(keyName))
                        guid = RegistryHelper.GetStringValue(handlerKey, null);
                    // 默认值为空时，键名本身可能就是 {CLSID}
                    if (string.IsNullOrEmpty(guid) && Guid.TryParse(keyName, out _))
                        guid = keyName;

                    string name = null, filePath = null, iconLocation = null;
                    // Without a guid no CLSID lookup happens. The item then takes the key name as
                    // its name, and Classify receives a null path.
                    if (!string.IsNullOrEmpty(guid))
                    {
                        name = IndirectStringResolver.Resolve(ClsidResolver.ResolveDisplayName(guid));
                        filePath = ClsidResolver.ResolveExecutablePath(guid);
                        iconLocation = ClsidResolver.ResolveIconLocation(guid);
                    }

                    string source;
                    bool isThirdParty, isSystem;
                    SourceClassifier.Classify(filePath, out source, out isThirdParty, out isSystem);

                    // The id keeps the raw key name after "shellex.". RegPath points at the folder
                    // the handler was found in, enabled or disabled.
                    items.Add(new MenuItem
                    {
                        Id = $"{scene}::shellex.{keyName}",
                        Type = "shellEx",
                        Scene = scene,
                        Name = string.IsNullOrEmpty(name) ? keyName : name,
                        Command = null,
                        Enabled = enabled,
                        RegPath = RegistryHelper.ToFullPath(handlersPath + "\\" + keyName),
                        Source = source,
                        IsThirdParty = isThirdParty,
                        IsSystem = isSystem,
                        IconLocation = iconLocation,
                        ItemFilePath = filePath,
                        Guid = guid,
                    });
                }
            }
        }
    }
}

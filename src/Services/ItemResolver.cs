/*
 * Turns an item Id of the form scene::key into the locations a state change acts on. Resolve
 * splits the Id at the first ::, rejects empty parts and dispatches on the scene. Named scenes map
 * to fixed registry keys or per-user folders, and any other scene is treated as a shell or shellex
 * registry scene looked up in SceneMapper. Each resolver fills Type and some of RegPath,
 * RegPathDisabled and FilePath, and fields a scene doesn't use stay null. Bad or unsupported Ids
 * raise CxMenuException with a specific error code.
 */
using CxMenuCli.Models;
using Microsoft.Win32;
using System;

namespace CxMenuCli.Services
{
    /// <summary>
    /// Id 解析器：将 {scene}::{key} 解析为注册表路径或文件路径
    /// </summary>
    public static class ItemResolver
    {
        /// <summary>
        /// IsShellType is set only for shell scenes, whose disabled path equals the enabled one.
        /// </summary>
        public class ResolvedTarget
        {
            public string Id;
            public string Scene;
            public string Type;
            public string KeyName;
            public string RegPath;
            public string RegPathDisabled;
            public string FilePath;
            public bool IsShellType;
        }

        public static ResolvedTarget Resolve(string id)
        {
            if (string.IsNullOrEmpty(id))
                throw new CxMenuException(CxMenuErrorCode.IdEmpty, "Id 不能为空");

            // Splits at the first ::, so the key may itself contain ::. For example, dir::a::b
            // gives scene dir and key a::b.
            int sep = id.IndexOf("::");
            if (sep < 0)
                throw new CxMenuException(CxMenuErrorCode.IdInvalidFormat, "Id 格式无效，应为 {scene}::{key}");

            string scene = id.Substring(0, sep);
            string key = id.Substring(sep + 2);
            if (string.IsNullOrEmpty(scene) || string.IsNullOrEmpty(key))
                throw new CxMenuException(CxMenuErrorCode.IdInvalidFormat, "Id 格式无效，scene 或 key 为空");

            var target = new ResolvedTarget { Id = id, Scene = scene, KeyName = key };

            // Scene names are compared case-sensitively. An unknown scene falls through to shell
            // resolution, which throws UnknownScene if SceneMapper doesn't know it.
            switch (scene)
            {
                case "sendto":
                    ResolveSendTo(target);
                    break;
                case "winx":
                    ResolveWinX(target);
                    break;
                case "shellnew":
                    ResolveShellNew(target);
                    break;
                case "openwith":
                    ResolveOpenWith(target);
                    break;
                case "guidblocked":
                    ResolveGuidBlocked(target);
                    break;
                case "ie":
                    ResolveIE(target);
                    break;
                case "enhancemenus":
                    ResolveEnhanceMenus(target);
                    break;
                case "detailededit":
                    ResolveDetailedEdit(target);
                    break;
                default:
                    // For example, x::shellex.Foo goes to ShellEx with handler Foo, while x::Foo
                    // resolves as a shell verb.
                    if (key.StartsWith("shellex."))
                        ResolveShellEx(target);
                    else
                        ResolveShell(target);
                    break;
            }

            return target;
        }

        private static void ResolveShell(ResolvedTarget target)
        {
            target.Type = "shell";
            target.IsShellType = true;
            if (!SceneMapper.ShellScenes.TryGetValue(target.Scene, out string basePath))
                throw new CxMenuException(CxMenuErrorCode.UnknownScene, "未知的场景: " + target.Scene + "，非 shell 场景");

            var fullBasePath = "HKEY_CLASSES_ROOT\\" + basePath;
            target.RegPath = fullBasePath + "\\" + target.KeyName;
            target.RegPathDisabled = target.RegPath;
        }

        private static void ResolveShellEx(ResolvedTarget target)
        {
            target.Type = "shellEx";
            // The shellex. prefix is stripped, so key shellex.Foo becomes Foo.
            var keyName = target.KeyName.Substring("shellex.".Length);

            if (!SceneMapper.ShellExScenes.TryGetValue(target.Scene, out string basePath))
                throw new CxMenuException(CxMenuErrorCode.UnknownScene, "未知的 shellEx 场景: " + target.Scene);

            // Disabled handlers live under a sibling -ContextMenuHandlers key, so
            // X\shellex\ContextMenuHandlers\Foo becomes X\shellex\-ContextMenuHandlers\Foo. A base
            // path without \ContextMenuHandlers is left unchanged, which gives identical paths.
            var disabledBasePath = basePath.Replace("\\ContextMenuHandlers", "\\-ContextMenuHandlers");
            target.RegPath = "HKEY_CLASSES_ROOT\\" + basePath + "\\" + keyName;
            target.RegPathDisabled = "HKEY_CLASSES_ROOT\\" + disabledBasePath + "\\" + keyName;
        }

        private static void ResolveSendTo(ResolvedTarget target)
        {
            target.Type = "sendto";
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
            // The key is used directly as a file name inside the user's SendTo folder.
            target.FilePath = System.IO.Path.Combine(dir, target.KeyName);
        }

        private static void ResolveWinX(ResolvedTarget target)
        {
            target.Type = "winx";
            string winxDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Microsoft\Windows\WinX");

            // Splits at the first dot, so winx::Group2.Explorer.lnk gives group Group2 and file
            // Explorer.lnk under the local WinX folder.
            int dotIdx = target.KeyName.IndexOf('.');
            if (dotIdx < 0)
                throw new CxMenuException(CxMenuErrorCode.IdInvalidFormat, "WinX Id 格式无效，应为 winx::{Group}.{FileName}");

            string group = target.KeyName.Substring(0, dotIdx);
            string fileName = target.KeyName.Substring(dotIdx + 1);
            target.FilePath = System.IO.Path.Combine(winxDir, group, fileName);
        }

        private static void ResolveShellNew(ResolvedTarget target)
        {
            target.Type = "shellnew";
            string ext = target.KeyName;
            var basePath = "HKEY_CLASSES_ROOT\\" + ext;
            // The key is the extension itself, so shellnew::.txt maps to HKCR\.txt\ShellNew, and
            // its disabled path is HKCR\.txt\-ShellNew.
            target.RegPath = basePath + "\\ShellNew";
            target.RegPathDisabled = basePath + "\\-ShellNew";
        }

        private static void ResolveOpenWith(ResolvedTarget target)
        {
            target.Type = "openwith";
            // Only the part before the last dot is kept, so openwith::app.exe gives
            // HKEY_CLASSES_ROOT\Applications\app. No disabled path is set.
            int lastDot = target.KeyName.LastIndexOf('.');
            if (lastDot < 0)
                throw new CxMenuException(CxMenuErrorCode.IdInvalidFormat, "OpenWith Id 格式无效");

            var appName = target.KeyName.Substring(0, lastDot);
            target.RegPath = "HKEY_CLASSES_ROOT\\Applications\\" + appName;
        }

        private static void ResolveGuidBlocked(ResolvedTarget target)
        {
            target.Type = "guidblocked";
            // The key is a value name. The first GuidBlockedPaths entry that already holds that
            // value is used, otherwise the first entry.
            var existing = FindExistingGuidBlockedPath(target.KeyName);
            target.RegPath = existing ?? RegistryHelper.GuidBlockedPaths[0];
        }

        private static string FindExistingGuidBlockedPath(string valueName)
        {
            foreach (var path in RegistryHelper.GuidBlockedPaths)
            {
                // Keys that can't be opened are skipped.
                using (var key = RegistryHelper.OpenReadOnly(path))
                    if (key != null && key.GetValue(valueName) != null) return path;
            }
            return null;
        }

        private static void ResolveIE(ResolvedTarget target)
        {
            target.Type = "ie";
            // IE 菜单扩展在 HKCU 下，持久化路径为 MenuExt\{name}
            // 禁用时移到 -MenuExt\{name}
            var ieBasePath = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Internet Explorer";
            target.RegPath = ieBasePath + "\\MenuExt\\" + target.KeyName;
            target.RegPathDisabled = ieBasePath + "\\-MenuExt\\" + target.KeyName;
        }

        private static void ResolveEnhanceMenus(ResolvedTarget target)
        {
            target.Type = "enhancemenus";
            var keyName = target.KeyName ?? "";

            // The prefix is matched ignoring case here, unlike the default shellex check in
            // Resolve.
            if (keyName.StartsWith("shellex.", StringComparison.OrdinalIgnoreCase))
            {
                var suffix = keyName.Substring("shellex.".Length);
                // The suffix must match an entry in the enhanced-menu dictionary, which supplies
                // the root path for shellex\ContextMenuHandlers\suffix.
                if (!EnhanceMenusScanner.TryFindShellExGuid(suffix, out string shellExGuid, out string shellExRootPath))
                    throw new CxMenuException(CxMenuErrorCode.UnknownScene, "找不到对应的增强菜单字典项: " + target.Id);
                target.RegPath = shellExRootPath + "\\shellex\\ContextMenuHandlers\\" + suffix;
            }
            else if (keyName.StartsWith("shell.", StringComparison.OrdinalIgnoreCase))
            {
                var suffix = keyName.Substring("shell.".Length);
                if (!EnhanceMenusScanner.TryFindShellItemNode(suffix, out _, out string shellRegPath))
                    throw new CxMenuException(CxMenuErrorCode.UnknownScene, "找不到对应的增强菜单字典项: " + target.Id);
                // For example, enhancemenus::shell.Foo with root R gives R\shell\Foo. No disabled
                // path is set for enhanced menus.
                target.RegPath = shellRegPath + "\\shell\\" + suffix;
            }
            else
                throw new CxMenuException(CxMenuErrorCode.IdInvalidFormat, "enhancemenus Id 格式无效，应为 enhancemenus::shell.{keyName} 或 enhancemenus::shellex.{keyName}");
        }

        private static void ResolveDetailedEdit(ResolvedTarget target)
        {
            target.Type = "detailededit";
            // Always throws UnsupportedType, so detailededit items produced by DetailedEditScanner
            // can be listed but not resolved.
            throw new CxMenuException(CxMenuErrorCode.UnsupportedType, "detailededit 类型暂不支持 enable/disable/remove 操作");
        }
    }
}

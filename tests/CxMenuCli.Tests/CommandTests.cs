/*
 * End-to-end tests that run the CLI with the given arguments and check its JSON, exit code and
 * output streams. Each test gets a fresh instance, so the unique name and the cleanup list belong
 * to that test alone. Write creates the registry keys a test needs and queues their removal, and
 * Dispose runs the queue after the test. Most tests act and then scan again, checking the change
 * through the scan output. RawValue reads stored values directly where the exact registry form
 * matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace CxMenuCli.Tests
{
    /// <summary>
    /// One test a command, each through the CLI on keys the test writes into Mono's registry and
    /// removes afterwards.
    /// </summary>
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER. The disabled and enabled folders are this prefix plus
        /// "-MenuExt" and "MenuExt".
        /// </summary>
        private const string IEMenuExt = @"Software\Microsoft\Internet Explorer\";
        private readonly string name = Cli.UniqueName();
        /// <summary>
        /// Filled as keys are written, and run in order by Dispose.
        /// </summary>
        private readonly List<Action> cleanup = new List<Action>();

        public void Dispose()
        {
            // Each deletion passes false for throwOnMissingSubKey, so a tree that is already gone,
            // or was queued twice by several Write calls, is skipped without error.
            foreach (var action in cleanup) action();
        }

        /// <summary>
        /// Creates the key and sets the value (none for a null name); the key is deleted afterwards
        /// from the first level that the test owns, the one named after it or a GUID.
        /// </summary>
        private void Write(RegistryKey root, string path, string valueName, string value, RegistryValueKind kind = RegistryValueKind.String)
        {
            var parts = path.Split('\\');
            // Example: "*\shell\<name>edit\command" splits into four parts and the first owned one
            // is index 2. Cleanup therefore deletes "*\shell\<name>edit" and leaves the shared
            // "*\shell" alone. "CLSID\{guid}\InprocServer32" stops at "{guid}".
            int own = Array.FindIndex(parts, p => p.Contains(name) || p.StartsWith("{"));
            var owned = string.Join("\\", parts.Take(own + 1));
            // Cleanup is queued before the key is created, so it still runs if creating the key or
            // setting the value fails.
            cleanup.Add(() => root.DeleteSubKeyTree(owned, false));
            // An empty valueName sets the key's default value.
            using (var key = root.CreateSubKey(path))
                if (valueName != null) key.SetValue(valueName, value, kind);
        }

        private static object RawValue(RegistryKey root, string path, string valueName)
        {
            using (var key = root.OpenSubKey(path))
                return key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        [Fact]
        public void Scan_lists_verbs_and_handlers_of_a_shell_scene()
        {
            // One CLSID is registered with a name and a server; the other exists only as the name
            // of a disabled handler key.
            var clsid = Guid.NewGuid().ToString("B");
            var blocked = Guid.NewGuid().ToString("B");
            Write(Registry.ClassesRoot, $@"*\shell\{name}edit", "MUIVerb", "编辑");
            Write(Registry.ClassesRoot, $@"*\shell\{name}edit\command", "", "\"/bin/ed\" \"%1\"");
            Write(Registry.ClassesRoot, $@"*\shell\{name}old", "", "旧命令");
            // LegacyDisable alone, with an empty value, must mark the verb disabled.
            Write(Registry.ClassesRoot, $@"*\shell\{name}old", "LegacyDisable", "");
            // A cascading verb with no name values, so its sub-verb falls back to its key name.
            Write(Registry.ClassesRoot, $@"*\shell\{name}menu\shell\{name}sub\command", "", "/bin/ls");
            Write(Registry.ClassesRoot, $@"*\shellex\ContextMenuHandlers\{name}h", "", clsid);
            // The same handler name in both folders exercises the de-duplication.
            Write(Registry.ClassesRoot, $@"*\shellex\-ContextMenuHandlers\{name}h", "", clsid);
            // A null valueName leaves the key without a default value, so the guid must come from
            // the key name.
            Write(Registry.ClassesRoot, $@"*\shellex\-ContextMenuHandlers\{blocked}", null, null);
            Write(Registry.ClassesRoot, $@"CLSID\{clsid}", "", "Cx 扩展");
            Write(Registry.ClassesRoot, $@"CLSID\{clsid}\InprocServer32", "", "/usr/lib/cx/cxshell.dll");

            var run = Cli.Run("scan", "file");

            Assert.Equal(0, run.ExitCode);
            var scan = run.Json;
            var items = scan["items"].ToList();
            // The counts must agree with the listed items, which are top-level only.
            Assert.Equal(items.Count, (int)scan["totalCount"]);
            Assert.Equal(items.Count(i => (bool)i["enabled"]), (int)scan["enabledCount"]);
            Assert.Equal(items.Count(i => !(bool)i["enabled"]), (int)scan["disabledCount"]);

            // The file scene's verbs live under HKEY_CLASSES_ROOT\*\shell, as the regPath
            // assertion below shows.
            var edit = Cli.Item(scan, $"file::{name}edit");
            Assert.Equal("编辑", (string)edit["name"]);
            Assert.Equal("\"/bin/ed\" \"%1\"", (string)edit["command"]);
            Assert.Equal("/bin/ed", (string)edit["itemFilePath"]);
            Assert.Equal($@"HKEY_CLASSES_ROOT\*\shell\{name}edit", (string)edit["regPath"]);
            Assert.True((bool)edit["enabled"]);

            var old = Cli.Item(scan, $"file::{name}old");
            // With no MUIVerb, the default value becomes the name.
            Assert.Equal("旧命令", (string)old["name"]);
            Assert.False((bool)old["enabled"]);

            // A sub-verb's id carries its parent's path.
            var sub = Cli.Item(scan, $@"file::{name}menu\shell\{name}sub");
            Assert.Equal($"{name}sub", (string)sub["name"]);
            Assert.Equal("/bin/ls", (string)sub["command"]);

            // The handler in both folders is listed once, as enabled.
            Assert.Single(items, i => (string)i["id"] == $"file::shellex.{name}h");
            var handler = Cli.Item(scan, $"file::shellex.{name}h");
            Assert.Equal("shellEx", (string)handler["type"]);
            Assert.True((bool)handler["enabled"]);
            Assert.Equal(clsid, (string)handler["guid"]);
            Assert.Equal("Cx 扩展", (string)handler["name"]);
            Assert.Equal("/usr/lib/cx/cxshell.dll", (string)handler["itemFilePath"]);

            var disabled = Cli.Item(scan, $"file::shellex.{blocked}");
            Assert.False((bool)disabled["enabled"]);
            Assert.Equal(blocked, (string)disabled["guid"]);
            Assert.Equal($@"HKEY_CLASSES_ROOT\*\shellex\-ContextMenuHandlers\{blocked}", (string)disabled["regPath"]);
        }

        [Fact]
        public void Scan_all_lists_every_scene_and_refuses_an_unknown_one()
        {
            var all = Cli.Run("scan", "all", "--brief");
            Assert.Equal(0, all.ExitCode);
            // The scenes come out in AllScenes order.
            Assert.Equal(CxMenuCli.Services.SceneMapper.AllScenes, all.Json["scenes"].Select(s => (string)s["scene"]));

            var unknown = Cli.Run("scan", "nowhere");
            // UnknownScene reaches the exit code through Program's match on the trailing
            // errorCode.
            Assert.Equal(3, unknown.ExitCode);
            Assert.False((bool)unknown.Json["ok"]);
            Assert.Equal(3, (int)unknown.Json["errorCode"]);
        }

        [Fact]
        public void Disable_hides_a_shell_verb()
        {
            Write(Registry.ClassesRoot, $@"*\shell\{name}", "", "Cx");

            var run = Cli.Run("disable", $"file::{name}");

            Assert.Equal(0, run.ExitCode);
            Assert.True((bool)run.Json["ok"]);
            // The change is checked through a fresh scan rather than by reading the registry.
            Assert.False((bool)Cli.Item(Cli.Run("scan", "file").Json, $"file::{name}")["enabled"]);
        }

        [Fact]
        public void Enable_moves_an_IE_entry_back_from_its_disabled_folder()
        {
            // Written directly into the disabled folder, with an expandable value.
            Write(Registry.CurrentUser, IEMenuExt + "-MenuExt\\" + name, "", "%HOME%/cx/menu.htm", RegistryValueKind.ExpandString);
            // Write only queues the -MenuExt tree, so the enabled copy the command creates needs
            // its own cleanup.
            cleanup.Add(() => Registry.CurrentUser.DeleteSubKeyTree(IEMenuExt + "MenuExt\\" + name, false));

            var run = Cli.Run("enable", $"ie::{name}");

            Assert.Equal(0, run.ExitCode);
            Assert.True((bool)run.Json["ok"]);
            var item = Cli.Item(Cli.Run("scan", "ie").Json, $"ie::{name}");
            Assert.True((bool)item["enabled"]);
            // The reported path names the enabled folder, with SOFTWARE upper-cased.
            Assert.Equal($@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Internet Explorer\MenuExt\{name}", (string)item["regPath"]);
            // The move keeps a REG_EXPAND_SZ value unexpanded.
            Assert.Equal("%HOME%/cx/menu.htm", RawValue(Registry.CurrentUser, IEMenuExt + "MenuExt\\" + name, ""));
        }

        [Fact]
        public void Disable_batch_reports_each_id_and_counts_the_failures()
        {
            Write(Registry.ClassesRoot, $@"*\shell\{name}", "", "Cx");

            var run = Cli.Run("disable-batch", $"file::{name}", $"ie::{name}", "noscene");

            // Individual failures leave the exit code at 0; they are only counted in the JSON.
            Assert.Equal(0, run.ExitCode);
            var results = run.Json["results"];
            Assert.True((bool)results[0]["ok"]);
            // The ie id names no entry and gets 5. "noscene" has no "::" and gets 2, the same kind
            // of malformed id that ItemResolver rejects in the resolver tests.
            Assert.Equal(5, (int)results[1]["errorCode"]);
            Assert.Equal(2, (int)results[2]["errorCode"]);
            Assert.Equal(1, (int)run.Json["successCount"]);
            Assert.Equal(2, (int)run.Json["failCount"]);
        }

        [Fact]
        public void Remove_deletes_a_disabled_handler_and_then_reports_it_missing()
        {
            Write(Registry.ClassesRoot, $@"*\shellex\-ContextMenuHandlers\{name}", "", Guid.NewGuid().ToString("B"));

            // The handler exists only in the disabled folder.
            var first = Cli.Run("remove", $"file::shellex.{name}");
            var second = Cli.Run("remove", $"file::shellex.{name}");

            Assert.Equal(0, first.ExitCode);
            Assert.True((bool)first.Json["ok"]);
            Assert.Null(Cli.Item(Cli.Run("scan", "file").Json, $"file::shellex.{name}"));
            // The second remove finds nothing and exits 5, the same code as the missing ie entry
            // in the batch test.
            Assert.Equal(5, second.ExitCode);
            Assert.False((bool)second.Json["ok"]);
        }

        [Fact]
        public void Openreg_points_the_registry_editor_at_the_key()
        {
            var path = @"HKEY_CURRENT_USER\Software\" + name;

            // The ie entry named here was never written, so the command succeeding shows the key
            // was taken from --regpath.
            var run = Cli.Run("openreg", $"ie::{name}", "--regpath", path);

            Assert.Equal(0, run.ExitCode);
            Assert.True((bool)run.Json["ok"]);
            // The stand-in prints the LastKey value it finds, e.g. Computer\HKEY_CURRENT_USER\...
            Assert.EndsWith("\\" + path, run.Stderr.Trim());

            // A winx id names a file rather than a registry key, and openreg refuses it with 7.
            var file = Cli.Run("openreg", "winx::Group1.a.lnk");
            Assert.Equal(7, file.ExitCode);
            Assert.Equal(7, (int)file.Json["errorCode"]);
        }

        [Fact]
        public void ShellNew_entry_is_disabled_and_enabled_again()
        {
            // Write queues the whole .<name> key, which also covers the -ShellNew copy that
            // disable creates.
            Write(Registry.ClassesRoot, $@".{name}\ShellNew", "NullFile", "");
            Write(Registry.ClassesRoot, $@".{name}\ShellNew", "IconPath", "%HOME%/cx.ico", RegistryValueKind.ExpandString);

            var disable = Cli.Run("disable", $"shellnew::.{name}");
            var disabled = Cli.Item(Cli.Run("scan", "shellnew").Json, $"shellnew::.{name}");
            var enable = Cli.Run("enable", $"shellnew::.{name}");
            var enabled = Cli.Item(Cli.Run("scan", "shellnew").Json, $"shellnew::.{name}");

            Assert.True((bool)disable.Json["ok"]);
            Assert.False((bool)disabled["enabled"]);
            Assert.Equal($@"HKEY_CLASSES_ROOT\.{name}\-ShellNew", (string)disabled["regPath"]);
            Assert.True((bool)enable.Json["ok"]);
            Assert.True((bool)enabled["enabled"]);
            // After both moves, the expandable IconPath is still stored unexpanded.
            Assert.Equal("%HOME%/cx.ico", RawValue(Registry.ClassesRoot, $@".{name}\ShellNew", "IconPath"));
        }

        [Fact]
        public void Enhance_menu_shell_entry_with_capitals_is_written_and_removed()
        {
            // CopyPath does not carry the unique name, so Write cannot be used and the cleanup is
            // queued by hand.
            cleanup.Add(() => Registry.ClassesRoot.DeleteSubKeyTree(@"*\shell\CopyPath", false));

            var enable = Cli.Run("enable", "enhancemenus::shell.CopyPath");
            // The same key also shows up in the file scene, where its id is written in lower case.
            var written = Cli.Item(Cli.Run("scan", "file").Json, "file::copypath");
            var flags = RawValue(Registry.ClassesRoot, @"*\shell\CopyPath", "CommandFlags");
            var remove = Cli.Run("remove", "enhancemenus::shell.CopyPath");
            var removed = Cli.Item(Cli.Run("scan", "enhancemenus").Json, "enhancemenus::shell.CopyPath");

            Assert.True((bool)enable.Json["ok"]);
            Assert.Equal("复制路径", (string)written["name"]);
            Assert.Equal("cmd.exe /c echo \"%1\" | clip", (string)written["command"]);
            // Both the REG_SZ and the REG_DWORD child of the item's Value are written.
            Assert.Equal(0x20, flags);
            Assert.True((bool)remove.Json["ok"]);
            // After removal the enhancemenus scan still lists the entry, now as disabled.
            Assert.False((bool)removed["enabled"]);
        }

        [Fact]
        public void Enhance_menu_handler_is_written_from_the_dictionary_and_deleted_by_guid()
        {
            cleanup.Add(() => Registry.ClassesRoot.DeleteSubKeyTree(@"*\shellex\ContextMenuHandlers\TaskbandPin", false));

            var enable = Cli.Run("enable", "enhancemenus::shellex.TaskbandPin");
            var written = Cli.Run("scan", "enhancemenus", "--frontend").Json;
            var disable = Cli.Run("disable", "enhancemenus::shellex.TaskbandPin");
            // After disable the dictionary entry is still listed, as disabled.
            var deleted = Cli.Item(Cli.Run("scan", "enhancemenus").Json, "enhancemenus::shellex.TaskbandPin");

            Assert.True((bool)enable.Json["ok"]);
            var item = Cli.Item(written, "enhancemenus::shellex.TaskbandPin");
            Assert.True((bool)item["enabled"]);
            Assert.Equal("{90aa3a4e-1cba-4233-b8bb-535773d48449}", (string)item["guid"]);
            Assert.True((bool)disable.Json["ok"]);
            Assert.False((bool)deleted["enabled"]);
        }

        [Fact]
        public void Detailed_edit_item_is_off_when_its_rule_value_is_off()
        {
            const string advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
            // This writes into a shared Explorer key, so cleanup removes only the value and leaves
            // the key.
            using (var key = Registry.CurrentUser.CreateSubKey(advanced))
                key.SetValue("HideFileExt", 1, RegistryValueKind.DWord);
            cleanup.Add(() => { using (var key = Registry.CurrentUser.OpenSubKey(advanced, true)) key.DeleteValue("HideFileExt", false); });

            var items = Cli.Run("scan", "detailededit").Json["items"];

            // HideFileExt set to 1 must turn the show-file-extensions item off.
            Assert.False((bool)items.Single(i => (string)i["name"] == "显示文件扩展名")["enabled"]);
            Assert.True((bool)items.Single(i => (string)i["name"] == "显示隐藏的文件")["enabled"]);
        }

        [Fact]
        public void Errors_reaching_Program_are_printed_in_the_error_shape()
        {
            var noId = Cli.Run("enable");
            // The missing id reaches ItemResolver as null. Its IdEmpty error exits 1 and still
            // names the command as action.
            Assert.Equal(1, noId.ExitCode);
            Assert.Equal("enable", (string)noId.Json["action"]);
            Assert.Equal(1, (int)noId.Json["errorCode"]);

            var noCommand = Cli.Run();
            Assert.NotEqual(0, noCommand.ExitCode);
            // Without a command nothing goes to standard output; the usage goes to standard error.
            Assert.Equal("", noCommand.Stdout);
            Assert.Contains("disable-batch", noCommand.Stderr);
        }

        [Fact]
        public void Renaming_a_key_to_its_own_name_keeps_it()
        {
            Write(Registry.CurrentUser, @"Software\" + name, "", "Cx");

            // A rename that only changes case must report success and leave the key and its value
            // in place.
            Assert.True(CxMenuCli.Services.RegistryHelper.RenameChildKey(@"HKEY_CURRENT_USER\Software", name, name.ToUpperInvariant()));
            Assert.Equal("Cx", RawValue(Registry.CurrentUser, @"Software\" + name, ""));
        }
    }
}

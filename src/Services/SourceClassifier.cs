/*
 * Decides who supplies a context-menu item and whether it counts as system or third-party.
 * ExtractExecutablePath turns a command string into a file path, looking past a launcher host to
 * the library it loads, and ExtractIndirectStringPath does the same for resource strings. Classify
 * then finds the file with ResolveFilePath and reads its version info. It falls back to a
 * Windows-folder test or the parent folder name. Nothing is written, and the only shared state is
 * the fixed lookup sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CxMenuCli.Services
{
    /// <summary>
    /// Pure-logic source attribution for context-menu items.
    /// </summary>
    public static class SourceClassifier
    {
        /// <summary>
        /// When the first token of a command is one of these hosts, ExtractExecutablePath returns
        /// the next argument instead. Hosts are compared on file name only, in any case.
        /// </summary>
        private static readonly HashSet<string> LauncherHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rundll32.exe",
        };

        /// <summary>
        /// Verb key names treated as system-provided when an item has no file path at all; compared
        /// case-insensitively.
        /// </summary>
        private static readonly HashSet<string> KnownSystemVerbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "open","edit","print","find","play","runas","explore","preview",
            "opennewwindow","opennewprocess","runasuser"
        };

        private static readonly HashSet<string> WindowsSpecialShortcutExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".zfsendtotarget",
            ".desklink",
            ".mapimail",
            ".mydocs",
            ".library-ms",
        };

        /// <summary>
        /// Inbox/live-link Windows Shell shortcut object types that are not ordinary
        /// user-clickable Quick Access shortcuts.
        /// </summary>
        public static bool IsWindowsSpecialShortcut(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            string ext = Path.GetExtension(filePath);
            // Matched on the last extension only, in any case: "x.library-ms" matches,
            // "x.library-ms.bak" does not.
            return !string.IsNullOrEmpty(ext) && WindowsSpecialShortcutExtensions.Contains(ext);
        }

        public static bool IsKnownSystemVerb(string keyName)
        {
            return !string.IsNullOrEmpty(keyName) && KnownSystemVerbs.Contains(keyName);
        }

        public static void Classify(string itemFilePath, out string source, out bool isThirdParty, out bool isSystem)
        {
            Classify(itemFilePath, null, out source, out isThirdParty, out isSystem);
        }

        public static void Classify(string itemFilePath, string keyName, out string source, out bool isThirdParty, out bool isSystem)
        {
            // Defaults kept when nothing better is found: the placeholder source text,
            // third-party, not system.
            source = "未知";
            isThirdParty = true;
            isSystem = false;
            string resolved = ResolveFilePath(itemFilePath);
            if (string.IsNullOrEmpty(resolved))
            {
                // With no path at all, only a known verb such as "open" makes the item
                // system-provided with source "Windows"; anything else keeps the defaults.
                if (string.IsNullOrEmpty(itemFilePath))
                {
                    if (IsKnownSystemVerb(keyName))
                    {
                        source = "Windows";
                        isThirdParty = false;
                        isSystem = true;
                    }
                    return;
                }
                // A path that cannot be found still yields a source from its parent folder name,
                // but the item stays third-party.
                string guessedSource = GuessSourceFromPath(itemFilePath);
                if (!string.IsNullOrEmpty(guessedSource)) source = guessedSource;
                return;
            }
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            bool underWindows = resolved.StartsWith(winDir, StringComparison.OrdinalIgnoreCase);
            try
            {
                var vi = FileVersionInfo.GetVersionInfo(resolved);
                string company = vi.CompanyName;
                if (!string.IsNullOrEmpty(company)) source = company.Trim();
                else if (underWindows) source = "Windows";
                else
                {
                    string guessedSource = GuessSourceFromPath(resolved);
                    if (!string.IsNullOrEmpty(guessedSource)) source = guessedSource;
                }
                bool companyIsMicrosoft = !string.IsNullOrEmpty(company) && company.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
                // System needs both a location under the Windows folder and a company name
                // containing "Microsoft". A file under the Windows folder with a blank company
                // shows source "Windows" yet is third-party, and a file with that company name
                // outside the Windows folder is third-party too.
                isSystem = underWindows && companyIsMicrosoft;
                isThirdParty = !isSystem;
            }
            catch
            {
                // When the version info cannot be read, the Windows-folder location alone decides.
                if (underWindows) { source = "Windows"; isThirdParty = false; isSystem = true; }
                else
                {
                    string guessedSource = GuessSourceFromPath(resolved);
                    if (!string.IsNullOrEmpty(guessedSource)) source = guessedSource;
                }
            }
        }

        public static string ExtractExecutablePath(string command)
        {
            if (string.IsNullOrEmpty(command)) return null;
            if (command.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
            {
                string fromIndirect = ExtractIndirectStringPath("@" + command.Substring("res://".Length));
                if (!string.IsNullOrEmpty(fromIndirect)) return fromIndirect;
            }
            string trimmed = command.Trim();
            var firstToken = ExtractFirstToken(trimmed, out string remainder);
            string resolved = ExpandSafe(firstToken);
            string hostName = SafeGetFileName(resolved);
            if (!string.IsNullOrEmpty(hostName) && LauncherHosts.Contains(hostName))
            {
                // For a launcher host the next token is the real target, cut at its first comma:
                // "rundll32.exe x.dll,Entry" gives "x.dll", and a quoted path keeps its spaces. If
                // that comes out empty, the host's own path is returned.
                var innerToken = ExtractFirstToken(remainder, out _);
                int comma = innerToken.IndexOf(',');
                if (comma > 0) innerToken = innerToken.Substring(0, comma);
                string inner = ExpandSafe(innerToken);
                if (!string.IsNullOrEmpty(inner)) return inner;
            }
            return resolved;
        }

        public static string ResolveFilePath(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            if (File.Exists(token)) return token;
            // A token naming an existing file is returned unchanged, even if relative. A missing
            // token that contains a slash or backslash is not searched for and gives null.
            if (token.IndexOfAny(new[] { '\\', '/' }) >= 0) return null;

            string[] searchDirs = {
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                Environment.GetFolderPath(Environment.SpecialFolder.Windows)
            };
            // Bare names are tried in the System, SystemX86 and Windows folders, then in each PATH
            // entry in order; the first existing file wins.
            foreach (var dir in searchDirs)
            {
                if (string.IsNullOrEmpty(dir)) continue;
                string candidate = Path.Combine(dir, token);
                if (File.Exists(candidate)) return candidate;
            }
            string pathVar = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathVar))
            {
                foreach (var segment in pathVar.Split(';'))
                {
                    if (string.IsNullOrEmpty(segment)) continue;
                    try
                    {
                        string candidate = Path.Combine(segment.Trim(), token);
                        if (File.Exists(candidate)) return candidate;
                    }
                    catch { }
                }
            }
            return null;
        }

        public static string ExtractIndirectStringPath(string indirectString)
        {
            if (string.IsNullOrEmpty(indirectString)) return null;
            string body = indirectString.StartsWith("@") ? indirectString.Substring(1) : indirectString;
            int semi = body.IndexOf(';');
            // Text after the first ';' is dropped before the path is cut.
            if (semi >= 0) body = body.Substring(0, semi);
            int lastComma = body.LastIndexOf(',');
            int lastSlash = body.LastIndexOf('/');
            // The cut falls at the last ',' or '/', whichever is later: "@%SystemRoot%\a.dll,-1"
            // gives "%SystemRoot%\a.dll" before expansion. A cut at index 0 keeps the whole body.
            int cut = Math.Max(lastComma, lastSlash);
            string path = cut > 0 ? body.Substring(0, cut) : body;
            return ExpandSafe(path);
        }

        private static string GuessSourceFromPath(string resolvedPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(resolvedPath);
                // The source guess is the name of the file's folder: "C:\Tools\App\app.dll" gives
                // "App", and a path with no folder gives null.
                return string.IsNullOrEmpty(dir) ? null : Path.GetFileName(dir.TrimEnd('\\'));
            }
            catch { return null; }
        }

        private static string SafeGetFileName(string path)
        {
            try { return Path.GetFileName(path); }
            catch { return null; }
        }

        private static string ExtractFirstToken(string s, out string remainder)
        {
            remainder = "";
            if (string.IsNullOrEmpty(s)) return s ?? "";
            string trimmed = s.TrimStart();
            if (trimmed.StartsWith("\""))
            {
                // A quoted token is the text between the first two quotes, and the remainder is
                // what follows the closing quote. An unclosed quote returns the text with quotes
                // trimmed and an empty remainder.
                int endQuote = trimmed.IndexOf('"', 1);
                if (endQuote > 0)
                {
                    remainder = trimmed.Substring(endQuote + 1).TrimStart();
                    return trimmed.Substring(1, endQuote - 1);
                }
                return trimmed.Trim('"');
            }
            // An unquoted token ends at the first space, so an unquoted path containing spaces is
            // cut there. Tabs are not separators.
            int space = trimmed.IndexOf(' ');
            if (space > 0)
            {
                remainder = trimmed.Substring(space + 1).TrimStart();
                return trimmed.Substring(0, space);
            }
            return trimmed;
        }

        private static string ExpandSafe(string token)
        {
            if (string.IsNullOrEmpty(token)) return token;
            // ExpandEnvironmentVariables leaves unknown %names% as written; empty or null input is
            // returned unchanged.
            try { return Environment.ExpandEnvironmentVariables(token); }
            catch { return token; }
        }
    }
}

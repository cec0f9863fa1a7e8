/*
 * Entry point of the CLI. It splits the arguments into a command, flags and positional ids, calls
 * the matching command class, and prints the JSON that class returns on standard output. Any
 * exception becomes an error object built by WriteError, so a known command always prints one JSON
 * document. An unknown or missing command instead prints the usage to standard error and exits 2.
 * After printing, the exit code is read back out of the JSON text itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using CxMenuCli.Commands;
using CxMenuCli.Models;
using CxMenuCli.Services;

namespace CxMenuCli
{
    public static class Program
    {
        private const string Usage =
            "用法:\n" +
            "  CxMenuCli.exe scan [<scene>|all] [--brief] [--frontend]\n" +
            "  CxMenuCli.exe enable|disable|remove|openreg <id> [--regpath <path>] [--force]\n" +
            "  CxMenuCli.exe disable-batch <id> [<id> ...]";

        /// <summary>
        /// Prints one JSON document and exits with the errorCode it reports at its top level;
        /// scan and disable-batch results carry none there and exit 0.
        /// </summary>
        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : null;
            var positional = new List<string>();
            string regPath = null;
            bool brief = false, frontend = false, force = false;
            // Flags may come anywhere after the command. Any argument that is not a known flag,
            // including an unknown --option, becomes positional, and the first positional is the
            // id.
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // --regpath takes the next argument. As the last argument it leaves regPath
                    // null instead of reading past the end.
                    case "--regpath": regPath = i + 1 < args.Length ? args[++i] : null; break;
                    case "--brief": brief = true; break;
                    case "--frontend": frontend = true; break;
                    case "--force": force = true; break;
                    default: positional.Add(args[i]); break;
                }
            }
            // A missing id stays null, and ItemResolver answers it.
            string id = positional.Count > 0 ? positional[0] : null;

            string json;
            try
            {
                switch (command)
                {
                    // scan with no scene scans every scene.
                    case "scan": json = ScanCommand.Run(id ?? "all", brief, frontend, command); break;
                    case "enable": json = EnableCommand.Run(id, regPath, command); break;
                    case "disable": json = DisableCommand.Run(id, regPath, command); break;
                    // disable-batch takes every positional argument as an id, not just the first.
                    case "disable-batch": json = DisableBatchCommand.Run(positional.ToArray(), command); break;
                    case "remove": json = RemoveCommand.Run(id, regPath, force, command); break;
                    case "openreg": json = OpenRegCommand.Run(id, regPath, command); break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            catch (CxMenuException ex)
            {
                json = WriteError(command, id, ex.Message, ex.Code);
            }
            catch (Exception ex)
            {
                json = WriteError(command, id, ex.Message, CxMenuErrorCode.Exception);
            }

            // UTF-8 without a byte order mark, so the Chinese messages arrive intact and standard
            // output starts directly with the JSON.
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.WriteLine(json);
            // The pattern only matches an errorCode that is the last property of the top-level
            // object, right before the final closing brace. WriteError writes it last, so an
            // unknown scene exits 3. The per-id codes nested in disable-batch results leave the
            // exit code at 0.
            var errorCode = Regex.Match(json, "\"errorCode\": (\\d+)\\n\\}$");
            return errorCode.Success ? int.Parse(errorCode.Groups[1].Value) : 0;
        }

        private static string WriteError(string command, string id, string error, CxMenuErrorCode code)
        {
            var json = new JsonWriter();
            json.BeginObject();
            // The command is written both as command and as action; id is null when none was
            // given.
            json.Property("command", command);
            json.Property("ok", false);
            json.Property("id", id);
            json.Property("action", command);
            json.Property("error", error);
            json.Property("errorCode", (int)code);
            json.EndObject();
            return json.ToString();
        }
    }
}

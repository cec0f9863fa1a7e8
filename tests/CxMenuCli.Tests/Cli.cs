using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share Mono's registry files with the CLI processes they start, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CxMenuCli.Tests
{
    /// <summary>
    /// Runs CxMenuCli.exe under Mono as a user does, with stubs/ first on PATH.
    /// </summary>
    public static class Cli
    {
        public class Result
        {
            public int ExitCode;
            public string Stdout;
            public string Stderr;
            public JObject Json => JObject.Parse(Stdout);
        }

        public static readonly string RepoRoot = FindRepoRoot();

        public static Result Run(params string[] args)
        {
            // Mono splits Arguments like a shell; single quotes keep backslashes as they are.
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { typeof(Program).Assembly.Location }.Concat(args).Select(a => "'" + a + "'")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["PATH"] = Path.Combine(RepoRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(psi))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Result { ExitCode = process.ExitCode, Stdout = stdout, Stderr = stderr.Result };
            }
        }

        /// <summary>
        /// The scanned item with that id, searched through sub-items too; null when absent.
        /// </summary>
        public static JObject Item(JObject scan, string id)
        {
            return scan.SelectTokens("$..items[*]").Concat(scan.SelectTokens("$..subItems[*]"))
                .OfType<JObject>().FirstOrDefault(i => (string)i["id"] == id);
        }

        /// <summary>
        /// A fresh lower-case key name, since Mono's registry hands every name back in lower case.
        /// </summary>
        public static string UniqueName()
        {
            return "cxt" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}

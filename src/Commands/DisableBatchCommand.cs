/*
 * Disables each given id in turn through DisableCommand.RunOne, with no registry-path override,
 * and returns one JSON object: the invoked command, a results array holding id, ok, message and
 * errorCode per item, and success and failure totals.
 */
using CxMenuCli.Services;

namespace CxMenuCli.Commands
{
    public static class DisableBatchCommand
    {
        public static string Run(string[] ids, string invokedCommand)
        {
            var json = new JsonWriter();
            json.BeginObject();
            json.Property("command", invokedCommand);
            json.WritePropertyName("results");
            json.BeginArray();

            int okCount = 0;
            foreach (var id in ids)
            {
                var r = DisableCommand.RunOne(id, null);
                if (r.Ok) okCount++;
                json.BeginObject();
                json.Property("id", r.Id);
                json.Property("ok", r.Ok);
                json.Property("message", r.Message);
                json.Property("errorCode", r.ErrorCode);
                json.EndObject();
            }
            json.EndArray();
            json.Property("successCount", okCount);
            // Failures are derived rather than counted: 5 ids with 3 successes give failCount 5 -
            // 3 = 2.
            json.Property("failCount", ids.Length - okCount);
            json.EndObject();
            return json.ToString();
        }
    }
}

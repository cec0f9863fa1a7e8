/*
 * Turns scan results into the JSON strings the command line prints, in two shapes. The ToJson
 * overloads keep scenes grouped as objects with counts and items, and brief trims each item to its
 * core fields. The ToFrontendJson overloads flatten all scenes into one sorted items list with
 * source and recommendation hints. Each call builds its text through a single JsonWriter, so the
 * nesting order of the Begin and End calls decides whether the output is well formed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CxMenuCli.Models;

namespace CxMenuCli.Services {
    public static class Formatter {

        public static string ToJson(IList<SceneScanResult> scenes, bool brief, string scanCommand) {
            var w = new JsonWriter();
            w.BeginObject();
            w.Property("scanCommand", scanCommand);
            w.WritePropertyName("scenes");
            w.BeginArray();
            // The top-level totalCount sums each scene's TotalCount property rather than counting
            // the items written.
            int total = 0;
            foreach (var scene in scenes) {
                WriteSceneScanResult(w, scene, brief);
                total += scene.TotalCount;
            }
            w.EndArray();
            w.Property("totalCount", total);
            w.EndObject();
            return w.ToString();
        }

        public static string ToJson(SceneScanResult scene, bool brief, string scanCommand) {
            var w = new JsonWriter();
            w.BeginObject();
            w.Property("scanCommand", scanCommand);
            // The single-scene form writes the scene fields directly into the top object instead
            // of nesting them in a scenes array.
            WriteSceneScanResultBody(w, scene, brief);
            w.EndObject();
            return w.ToString();
        }

        public static string ToFrontendJson(IList<SceneScanResult> scenes, string scanCommand) {
            // Each top-level item is paired with its own Scene value, which WriteFrontendMenuItem
            // later passes down to its sub-items.
            var flat = new List<Tuple<MenuItem, string>>();
            foreach (var scene in scenes) {
                foreach (var item in scene.Items) {
                    flat.Add(Tuple.Create(item, item.Scene));
                }
            }

            // Non-system items come before system ones, because false sorts before true. Ties are
            // broken by Source, then by Name, both ignoring case. List.Sort is not stable, so
            // items equal on all three keys may come out in any order.
            flat.Sort((a, b) => {
                int cmp = a.Item1.IsSystem.CompareTo(b.Item1.IsSystem);
                if (cmp != 0) return cmp;
                cmp = string.Compare(a.Item1.Source, b.Item1.Source, StringComparison.OrdinalIgnoreCase);
                if (cmp != 0) return cmp;
                return string.Compare(a.Item1.Name, b.Item1.Name, StringComparison.OrdinalIgnoreCase);
            });

            var w = new JsonWriter();
            w.BeginObject();
            w.Property("scanCommand", scanCommand);
            w.WritePropertyName("items");
            w.BeginArray();
            foreach (var pair in flat) {
                WriteFrontendMenuItem(w, pair.Item1, pair.Item2);
            }
            w.EndArray();
            // This count covers only top-level items; sub-items are not included.
            w.Property("totalCount", flat.Count);
            w.EndObject();
            return w.ToString();
        }

        public static string ToFrontendJson(SceneScanResult scene, string scanCommand) {
            // Wraps the scene in a one-element list so single-scene and multi-scene output share
            // the same flat shape.
            return ToFrontendJson(new List<SceneScanResult> { scene }, scanCommand);
        }

        private static void WriteFrontendMenuItem(JsonWriter w, MenuItem item, string mappedScene) {
            w.BeginObject();
            w.Property("id", item.Id);
            w.Property("name", item.Name);
            // A null DisplayName falls back to Name, and a null Source becomes an empty publisher
            // string.
            w.Property("displayName", item.DisplayName ?? item.Name);
            w.Property("publisher", item.Source ?? "");
            // Both source and recommend depend on IsThirdParty alone: third-party items get
            // "third" and "trim", all others "sys" and "keep".
            w.Property("source", item.IsThirdParty ? "third" : "sys");
            w.Property("registryKey", item.RegPath);
            w.Property("scene", mappedScene);
            w.Property("enabled", item.Enabled);
            // These optional fields are left out when null or empty, whereas WriteMenuItem writes
            // them as null.
            if (!string.IsNullOrEmpty(item.Command)) w.Property("command", item.Command);
            if (!string.IsNullOrEmpty(item.IconLocation)) w.Property("iconLocation", item.IconLocation);
            if (!string.IsNullOrEmpty(item.ItemFilePath)) w.Property("itemFilePath", item.ItemFilePath);
            if (!string.IsNullOrEmpty(item.Guid)) w.Property("guid", item.Guid);
            w.Property("recommend", item.IsThirdParty ? "trim" : "keep");
            // Sub-items are written recursively with the parent's scene rather than their own.
            if (item.SubItems != null && item.SubItems.Count > 0) {
                w.WritePropertyName("subItems");
                w.BeginArray();
                foreach (var sub in item.SubItems) {
                    WriteFrontendMenuItem(w, sub, mappedScene);
                }
                w.EndArray();
            }
            w.EndObject();
        }

        private static void WriteSceneScanResult(JsonWriter w, SceneScanResult scene, bool brief) {
            w.BeginObject();
            WriteSceneScanResultBody(w, scene, brief);
            w.EndObject();
        }

        private static void WriteSceneScanResultBody(JsonWriter w, SceneScanResult scene, bool brief) {
            w.Property("scene", scene.Scene);
            w.Property("totalCount", scene.TotalCount);
            w.Property("enabledCount", scene.EnabledCount);
            w.Property("disabledCount", scene.DisabledCount);
            w.WritePropertyName("items");
            w.BeginArray();
            foreach (var item in scene.Items) {
                WriteMenuItem(w, item, brief);
            }
            w.EndArray();
        }

        private static void WriteMenuItem(JsonWriter w, MenuItem item, bool brief) {
            w.BeginObject();
            w.Property("id", item.Id);
            w.Property("type", item.Type);
            w.Property("scene", item.Scene);
            w.Property("name", item.Name);
            w.Property("displayName", item.DisplayName ?? item.Name);
            w.Property("command", item.Command);
            w.Property("enabled", item.Enabled);
            w.Property("regPath", item.RegPath);

            // Brief output stops after regPath. Full output adds source flags, paths, attributes,
            // guid and recursive subItems. When Attributes or SubItems is null, it writes an empty
            // object or array.
            if (!brief) {
                w.Property("source", item.Source);
                w.Property("isThirdParty", item.IsThirdParty);
                w.Property("isSystem", item.IsSystem);
                w.Property("iconLocation", item.IconLocation);
                w.Property("itemFilePath", item.ItemFilePath);
                w.WritePropertyName("attributes");
                w.BeginObject();
                if (item.Attributes != null) {
                    foreach (var kv in item.Attributes) {
                        w.Property(kv.Key, kv.Value);
                    }
                }
                w.EndObject();
                w.Property("guid", item.Guid);
                w.Property("subCommands", item.SubCommands);
                w.WritePropertyName("subItems");
                w.BeginArray();
                if (item.SubItems != null) {
                    foreach (var sub in item.SubItems) {
                        WriteMenuItem(w, sub, brief);
                    }
                }
                w.EndArray();
            }

            w.EndObject();
        }
    }
}

using System;
using System.Text;

namespace CxMenuCli.Services
{
    /// <summary>
    /// Resolves indirect strings such as "@%SystemRoot%\system32\shell32.dll,-8506" to the text in
    /// that file's string table.
    /// </summary>
    public static class IndirectStringResolver
    {
        /// <summary>
        /// Null or empty text comes back as given, and text without a leading "@" unchanged. An
        /// indirect string that cannot be loaded gives null, so callers fall back to their other
        /// names.
        /// </summary>
        public static string Resolve(string text)
        {
            if (string.IsNullOrEmpty(text) || !text.StartsWith("@")) return text;

            string body = text.Substring(1);
            int semi = body.IndexOf(';');
            if (semi >= 0) body = body.Substring(0, semi);
            int comma = body.LastIndexOf(',');
            int id;
            if (comma < 0 || !int.TryParse(body.Substring(comma + 1).Trim(), out id)) return null;
            // "-id" names the string resource id.
            id = Math.Abs(id);

            // Bare names such as "shell32.dll" are searched for in the system folders and PATH.
            string filePath = SourceClassifier.ResolveFilePath(SourceClassifier.ExtractIndirectStringPath(text));
            if (filePath == null) return null;

            var blocks = PeResourceReader.Read(filePath, PeResourceReader.RtString);
            if (blocks == null) return null;

            // Strings are stored 16 to a block: string id lives in block id / 16 + 1, at position
            // id % 16, each as a UTF-16 length followed by that many characters.
            foreach (var block in blocks)
            {
                if (block.Key != id / 16 + 1) continue;
                int pos = 0;
                for (int i = 0; i < 16 && pos + 2 <= block.Value.Length; i++)
                {
                    int length = BitConverter.ToUInt16(block.Value, pos);
                    if (i == id % 16)
                        return length == 0 ? null : Encoding.Unicode.GetString(block.Value, pos + 2, length * 2);
                    pos += 2 + length * 2;
                }
            }
            return null;
        }
    }
}

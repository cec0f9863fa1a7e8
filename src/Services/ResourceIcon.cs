using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace CxMenuCli.Services
{
    /// <summary>
    /// Loads the icon an icon location such as "%SystemRoot%\system32\shell32.dll,-16" names, from
    /// an .ico file or from the icon groups of a PE file.
    /// </summary>
    public static class ResourceIcon
    {
        /// <summary>
        /// Splits "path,index" (quotes stripped, %vars% expanded, no comma gives index 0) and
        /// always hands path and index back. A PE file gives its index-th icon group, or with a
        /// negative index the group with that resource id; any other file is read as an .ico at
        /// index 0. Returns null when the file or the icon is missing.
        /// </summary>
        public static Icon GetIcon(string iconLocation, out string path, out int index)
        {
            path = iconLocation ?? "";
            int comma = path.LastIndexOf(',');
            if (comma >= 0 && int.TryParse(path.Substring(comma + 1).Trim(), out index))
                path = path.Substring(0, comma);
            else
                index = 0;
            path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));

            try
            {
                if (!File.Exists(path)) return null;
                var groups = PeResourceReader.Read(path, PeResourceReader.RtGroupIcon);
                if (groups == null)
                    return index == 0 ? new Icon(path) : null;

                byte[] group = null;
                int groupId = -index;
                if (index < 0)
                    group = groups.Find(g => g.Key == groupId).Value;
                else if (index < groups.Count)
                    group = groups[index].Value;
                if (group == null) return null;

                return BuildIcon(group, PeResourceReader.Read(path, PeResourceReader.RtIcon));
            }
            catch { return null; }
        }

        /// <summary>
        /// Rebuilds an .ico file from a group directory and its RT_ICON images: the group's 14-byte
        /// entries end in a resource id where the file's 16-byte entries end in an image offset.
        /// </summary>
        private static Icon BuildIcon(byte[] group, List<KeyValuePair<int, byte[]>> icons)
        {
            int count = BitConverter.ToUInt16(group, 4);
            var images = new byte[count][];
            for (int i = 0; i < count; i++)
            {
                int id = BitConverter.ToUInt16(group, 6 + i * 14 + 12);
                images[i] = icons.Find(icon => icon.Key == id).Value;
                if (images[i] == null) return null;
            }

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(group, 0, 6);
            int offset = 6 + count * 16;
            for (int i = 0; i < count; i++)
            {
                writer.Write(group, 6 + i * 14, 8);
                writer.Write(images[i].Length);
                writer.Write(offset);
                offset += images[i].Length;
            }
            foreach (var image in images)
                writer.Write(image);
            stream.Position = 0;
            return new Icon(stream);
        }
    }
}

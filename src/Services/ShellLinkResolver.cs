using System;
using System.IO;
using System.Text;

namespace CxMenuCli.Services
{
    /// <summary>
    /// Reads shell link (.lnk) files in their binary format: header, target id list, LinkInfo,
    /// string data and extra data blocks.
    /// </summary>
    public static class ShellLinkResolver
    {
        private static readonly Guid ShellLinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        private const int HasLinkTargetIdList = 0x1;
        private const int HasLinkInfo = 0x2;
        private const int HasName = 0x4;
        private const int HasIconLocation = 0x40;
        private const int IsUnicode = 0x80;
        private const uint EnvironmentVariableBlock = 0xA0000001;
        private const uint IconEnvironmentBlock = 0xA0000007;

        private class Link
        {
            public string LocalPath;
            public string EnvironmentTarget;
            public string IconLocation;
            public string IconEnvironment;
            public int IconIndex;
        }

        /// <summary>
        /// The link's file-system target with %vars% expanded; null for a link without one (such
        /// as shell:::{...}) and for a file that is not a link.
        /// </summary>
        public static string ResolveTarget(string filePath)
        {
            var link = Read(filePath);
            if (link == null) return null;
            var target = string.IsNullOrEmpty(link.LocalPath) ? link.EnvironmentTarget : link.LocalPath;
            return string.IsNullOrEmpty(target) ? null : Environment.ExpandEnvironmentVariables(target);
        }

        /// <summary>
        /// The link's icon location and index as "path,index" with %vars% expanded; null when it
        /// stores no icon.
        /// </summary>
        public static string ResolveIconLocation(string filePath)
        {
            var link = Read(filePath);
            if (link == null) return null;
            var icon = string.IsNullOrEmpty(link.IconLocation) ? link.IconEnvironment : link.IconLocation;
            return string.IsNullOrEmpty(icon) ? null : Environment.ExpandEnvironmentVariables(icon) + "," + link.IconIndex;
        }

        private static Link Read(string filePath)
        {
            try
            {
                byte[] d = File.ReadAllBytes(filePath);
                // A link starts with its header size 0x4C and the shell link CLSID.
                if (d.Length < 0x4C || BitConverter.ToInt32(d, 0) != 0x4C) return null;
                var clsid = new byte[16];
                Array.Copy(d, 4, clsid, 0, 16);
                if (new Guid(clsid) != ShellLinkClsid) return null;

                int flags = BitConverter.ToInt32(d, 0x14);
                var link = new Link { IconIndex = BitConverter.ToInt32(d, 0x38) };
                int pos = 0x4C;
                if ((flags & HasLinkTargetIdList) != 0)
                    pos += 2 + BitConverter.ToUInt16(d, pos);

                if ((flags & HasLinkInfo) != 0)
                {
                    int headerSize = BitConverter.ToInt32(d, pos + 4);
                    // Flag 1: the target is a local path, base path plus common suffix; headers of
                    // 0x24 bytes and more also carry both in UTF-16.
                    if ((BitConverter.ToInt32(d, pos + 8) & 1) != 0)
                    {
                        link.LocalPath = headerSize >= 0x24
                            ? ReadString(d, pos + BitConverter.ToInt32(d, pos + 0x1C), true) + ReadString(d, pos + BitConverter.ToInt32(d, pos + 0x20), true)
                            : ReadString(d, pos + BitConverter.ToInt32(d, pos + 0x10), false) + ReadString(d, pos + BitConverter.ToInt32(d, pos + 0x18), false);
                    }
                    pos += BitConverter.ToInt32(d, pos);
                }

                // String data: name, relative path, working dir, arguments and icon location, each
                // present when its flag (0x4 to 0x40) is set, as a character count and characters.
                bool unicode = (flags & IsUnicode) != 0;
                for (int flag = HasName; flag <= HasIconLocation; flag <<= 1)
                {
                    if ((flags & flag) == 0) continue;
                    int size = BitConverter.ToUInt16(d, pos) * (unicode ? 2 : 1);
                    if (flag == HasIconLocation)
                        link.IconLocation = (unicode ? Encoding.Unicode : Encoding.Default).GetString(d, pos + 2, size);
                    pos += 2 + size;
                }

                // Extra data blocks, up to the terminal block; the environment blocks hold a
                // 260-byte ANSI path followed by its UTF-16 form.
                while (pos + 8 <= d.Length)
                {
                    int blockSize = BitConverter.ToInt32(d, pos);
                    if (blockSize < 8) break;
                    uint signature = BitConverter.ToUInt32(d, pos + 4);
                    if (signature == EnvironmentVariableBlock)
                        link.EnvironmentTarget = ReadString(d, pos + 8 + 260, true);
                    else if (signature == IconEnvironmentBlock)
                        link.IconEnvironment = ReadString(d, pos + 8 + 260, true);
                    pos += blockSize;
                }
                return link;
            }
            catch { return null; }
        }

        /// <summary>
        /// A zero-terminated string at offset, UTF-16 or ANSI.
        /// </summary>
        private static string ReadString(byte[] d, int offset, bool unicode)
        {
            int end = offset;
            if (unicode)
            {
                while (end + 1 < d.Length && (d[end] != 0 || d[end + 1] != 0)) end += 2;
                return Encoding.Unicode.GetString(d, offset, end - offset);
            }
            while (end < d.Length && d[end] != 0) end++;
            return Encoding.Default.GetString(d, offset, end - offset);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;

namespace CxMenuCli.Services
{
    /// <summary>
    /// Reads the resource section of a PE file (exe, dll, mui) in managed code. IndirectStringResolver
    /// reads its string tables and ResourceIcon its icon groups through it.
    /// </summary>
    internal static class PeResourceReader
    {
        public const int RtIcon = 3;
        public const int RtString = 6;
        public const int RtGroupIcon = 14;

        /// <summary>
        /// Returns the resources of one type in directory order as (id, data) pairs, taking the
        /// first language of each; a named resource gets id -1. A PE file without such resources
        /// gives an empty list; a file that is missing or not a PE file gives null.
        /// </summary>
        public static List<KeyValuePair<int, byte[]>> Read(string filePath, int type)
        {
            try
            {
                byte[] pe = File.ReadAllBytes(filePath);
                if (pe.Length < 0x40 || pe[0] != 'M' || pe[1] != 'Z') return null;
                int ntHeader = BitConverter.ToInt32(pe, 0x3C);
                if (BitConverter.ToInt32(pe, ntHeader) != 0x4550) return null;

                int sectionCount = BitConverter.ToUInt16(pe, ntHeader + 6);
                int optionalHeader = ntHeader + 24;
                int sectionTable = optionalHeader + BitConverter.ToUInt16(pe, ntHeader + 20);
                // PE32+ (magic 0x20B) keeps its data directories 16 bytes further on than PE32;
                // the resource table is directory 2.
                int directories = optionalHeader + (BitConverter.ToUInt16(pe, optionalHeader) == 0x20B ? 112 : 96);
                var result = new List<KeyValuePair<int, byte[]>>();
                int root = RvaToOffset(pe, sectionTable, sectionCount, BitConverter.ToInt32(pe, directories + 16));
                if (root < 0) return result;

                // Three levels: type, then name, then language; the data entries hold RVAs.
                foreach (var typeEntry in Entries(pe, root, root))
                {
                    if (typeEntry.Key != type) continue;
                    foreach (var nameEntry in Entries(pe, root, typeEntry.Value))
                    {
                        var languages = Entries(pe, root, nameEntry.Value);
                        if (languages.Count == 0) continue;
                        int dataEntry = languages[0].Value;
                        int dataOffset = RvaToOffset(pe, sectionTable, sectionCount, BitConverter.ToInt32(pe, dataEntry));
                        if (dataOffset < 0) continue;
                        var data = new byte[BitConverter.ToInt32(pe, dataEntry + 4)];
                        Array.Copy(pe, dataOffset, data, 0, data.Length);
                        result.Add(new KeyValuePair<int, byte[]>(nameEntry.Key, data));
                    }
                }
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// The entries of the directory at file offset dir as (id, file offset of the
        /// subdirectory or data entry each points at); the subdirectory flag in the high bit is
        /// dropped.
        /// </summary>
        private static List<KeyValuePair<int, int>> Entries(byte[] pe, int root, int dir)
        {
            int count = BitConverter.ToUInt16(pe, dir + 12) + BitConverter.ToUInt16(pe, dir + 14);
            var entries = new List<KeyValuePair<int, int>>(count);
            for (int i = 0; i < count; i++)
            {
                int entry = dir + 16 + i * 8;
                int id = BitConverter.ToInt32(pe, entry);
                int target = root + (BitConverter.ToInt32(pe, entry + 4) & 0x7FFFFFFF);
                entries.Add(new KeyValuePair<int, int>(id < 0 ? -1 : id, target));
            }
            return entries;
        }

        private static int RvaToOffset(byte[] pe, int sectionTable, int sectionCount, int rva)
        {
            if (rva <= 0) return -1;
            for (int i = 0; i < sectionCount; i++)
            {
                int section = sectionTable + i * 40;
                int virtualSize = BitConverter.ToInt32(pe, section + 8);
                int virtualAddress = BitConverter.ToInt32(pe, section + 12);
                int rawSize = BitConverter.ToInt32(pe, section + 16);
                if (rva >= virtualAddress && rva < virtualAddress + Math.Max(virtualSize, rawSize))
                    return rva - virtualAddress + BitConverter.ToInt32(pe, section + 20);
            }
            return -1;
        }
    }
}

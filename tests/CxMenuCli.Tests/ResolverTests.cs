/*
 * Unit tests for ItemResolver and for the resolvers that read registry keys and binary files, each
 * run against fixtures the test builds itself. Every instance creates its own temp folder and
 * points the CXTEST_DIR environment variable at it, so the %CXTEST_DIR% paths inside the fixtures
 * expand to that folder; Dispose removes it again. The helpers at the end write the binary formats
 * by hand: an icon file and a resource DLL built with external tools, and shell links assembled
 * field by field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using CxMenuCli.Models;
using CxMenuCli.Services;
using Microsoft.Win32;
using Xunit;

namespace CxMenuCli.Tests
{
    /// <summary>
    /// The rules the commands rest on: id resolution and the resolvers, on registry keys and files
    /// the tests make.
    /// </summary>
    public class ResolverTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, removed with all its contents in Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Cli.UniqueName());

        public ResolverTests()
        {
            Directory.CreateDirectory(dir);
            // Set for the whole process, so the resolvers' environment expansion sees it.
            Environment.SetEnvironmentVariable("CXTEST_DIR", dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Each malformed id must fail with its own code, ranging from a null id to a scene or
        /// dictionary entry that does not exist.
        /// </summary>
        [Theory]
        [InlineData(null, CxMenuErrorCode.IdEmpty)]
        [InlineData("file", CxMenuErrorCode.IdInvalidFormat)]
        [InlineData("file::", CxMenuErrorCode.IdInvalidFormat)]
        [InlineData("winx::nodot", CxMenuErrorCode.IdInvalidFormat)]
        [InlineData("openwith::nodot", CxMenuErrorCode.IdInvalidFormat)]
        [InlineData("enhancemenus::other.x", CxMenuErrorCode.IdInvalidFormat)]
        [InlineData("enhancemenus::shell.NotInDictionary", CxMenuErrorCode.UnknownScene)]
        [InlineData("nowhere::verb", CxMenuErrorCode.UnknownScene)]
        [InlineData("nowhere::shellex.x", CxMenuErrorCode.UnknownScene)]
        [InlineData("detailededit::1", CxMenuErrorCode.UnsupportedType)]
        public void ItemResolver_refuses_bad_ids_with_their_code(string id, CxMenuErrorCode code)
        {
            Assert.Equal(code, Assert.Throws<CxMenuException>(() => ItemResolver.Resolve(id)).Code);
        }

        [Fact]
        public void ItemResolver_maps_ids_to_their_keys_and_files()
        {
            // A nested verb has no separate disabled path: both paths name the same key.
            var sub = ItemResolver.Resolve(@"file::menu\shell\sub");
            Assert.Equal(@"HKEY_CLASSES_ROOT\*\shell\menu\shell\sub", sub.RegPath);
            Assert.Equal(sub.RegPath, sub.RegPathDisabled);

            // Only the first "::" separates scene and key, so the handler name stays "h::x".
            var handler = ItemResolver.Resolve("directory::shellex.h::x");
            Assert.Equal("shellEx", handler.Type);
            Assert.Equal(@"HKEY_CLASSES_ROOT\Directory\shellex\ContextMenuHandlers\h::x", handler.RegPath);
            Assert.Equal(@"HKEY_CLASSES_ROOT\Directory\shellex\-ContextMenuHandlers\h::x", handler.RegPathDisabled);

            Assert.Equal(@"HKEY_CLASSES_ROOT\.txt\-ShellNew", ItemResolver.Resolve("shellnew::.txt").RegPathDisabled);
            // For openwith the last dot-separated part is dropped: "a.b.open" maps to the
            // application key "a.b".
            Assert.Equal(@"HKEY_CLASSES_ROOT\Applications\a.b", ItemResolver.Resolve("openwith::a.b.open").RegPath);
            // For winx the part before the first dot is the group folder and the rest is the file
            // name.
            Assert.EndsWith(Path.Combine("WinX", "Group2", "a.b.lnk"), ItemResolver.Resolve("winx::Group2.a.b.lnk").FilePath);
            Assert.Equal(@"HKEY_CLASSES_ROOT\Directory\shell\cmdhere", ItemResolver.Resolve("enhancemenus::shell.cmdhere").RegPath);
        }

        [Fact]
        public void IndirectStringResolver_reads_the_string_table_of_a_PE_file()
        {
            var dll = BuildResourceDll();

            // String id 5 is written as "-5", in the "@file,-id" form.
            Assert.Equal("five", IndirectStringResolver.Resolve("@" + dll + ",-5"));
            // The environment name is expanded and the text after ';' is ignored.
            Assert.Equal("三百", IndirectStringResolver.Resolve("@%CXTEST_DIR%/res.dll,-300;comment"));
            // An id absent from the string table, a missing file and a non-PE file all give null,
            // while text without '@' passes through unchanged.
            Assert.Null(IndirectStringResolver.Resolve("@" + dll + ",-6"));
            Assert.Null(IndirectStringResolver.Resolve("@" + dir + "/missing.dll,-5"));
            Assert.Null(IndirectStringResolver.Resolve("@" + Path.Combine(dir, "res.ico") + ",-5"));
            Assert.Equal("plain", IndirectStringResolver.Resolve("plain"));
            Assert.Null(IndirectStringResolver.Resolve(null));
        }

        [Fact]
        public void ResourceIcon_loads_icon_groups_by_index_and_id_and_ico_files()
        {
            var dll = BuildResourceDll();
            string path;
            int index;

            // A quoted path built on an environment name is unquoted and expanded, and the out
            // values report the resolved path and index.
            using (var icon = ResourceIcon.GetIcon("\"%CXTEST_DIR%/res.dll\",0", out path, out index))
                Assert.Equal(16, icon.Width);
            Assert.Equal(dll, path);
            Assert.Equal(0, index);

            // A negative number selects the icon group by resource id 7. A positive number is an
            // index, and index 1 is past the single icon.
            using (var icon = ResourceIcon.GetIcon(dll + ",-7", out path, out index))
                Assert.Equal(16, icon.Height);
            Assert.Null(ResourceIcon.GetIcon(dll + ",1", out path, out index));
            Assert.Null(ResourceIcon.GetIcon(dll + ",-8", out path, out index));

            using (var icon = ResourceIcon.GetIcon(Path.Combine(dir, "res.ico"), out path, out index))
                Assert.Equal(16, icon.Width);
            Assert.Equal(0, index);

            // A missing file gives null but still reports the path and index it parsed.
            Assert.Null(ResourceIcon.GetIcon(dir + "/missing.dll,3", out path, out index));
            Assert.Equal(dir + "/missing.dll", path);
            Assert.Equal(3, index);
        }

        [Fact]
        public void IconLocationValidator_falls_back_to_the_first_icon()
        {
            var dll = BuildResourceDll();

            Assert.Equal(dll + ",-7", IconLocationValidator.Validate(dll + ",-7"));
            // An index past the available icons is replaced by index 0 rather than rejected; only
            // an unreadable file gives null.
            Assert.Equal(dll + ",0", IconLocationValidator.Validate(dll + ",4"));
            Assert.Null(IconLocationValidator.Validate(dir + "/missing.dll,4"));
        }

        [Fact]
        public void ShellLinkResolver_reads_the_local_target_and_the_icon()
        {
            var link = Path.Combine(dir, "app.lnk");
            // The flags announce the sections the body writes: a LinkInfo with the local path,
            // then a Unicode icon location. The header's icon index 3 is appended to the icon
            // path.
            File.WriteAllBytes(link, BuildLink(0x2 | 0x40 | 0x80, 3, w =>
            {
                WriteLinkInfo(w, dir + "/", "app.exe");
                var icon = Encoding.Unicode.GetBytes("%CXTEST_DIR%/app.ico");
                // The length is counted in UTF-16 characters, not bytes.
                w.Write((ushort)(icon.Length / 2));
                w.Write(icon);
            }));

            // The target is the local base path followed by the suffix.
            Assert.Equal(dir + "/app.exe", ShellLinkResolver.ResolveTarget(link));
            Assert.Equal(dir + "/app.ico,3", ShellLinkResolver.ResolveIconLocation(link));
        }

        [Fact]
        public void ShellLinkResolver_falls_back_to_the_environment_block_and_has_no_target_otherwise()
        {
            var envLink = Path.Combine(dir, "env.lnk");
            // Here the body holds an ID list and an environment data block instead of a LinkInfo.
            File.WriteAllBytes(envLink, BuildLink(0x1 | 0x200 | 0x80, 0, w =>
            {
                WriteIdList(w);
                // The block size 0x314 is 788 bytes: the size and signature fields at 4 each, 260
                // ANSI bytes and 520 Unicode bytes.
                w.Write(0x314);
                w.Write(0xA0000001);
                w.Write(new byte[260]);
                var target = Encoding.Unicode.GetBytes("%CXTEST_DIR%/tool.exe");
                w.Write(target);
                // The Unicode target is zero-padded to fill its 520-byte field.
                w.Write(new byte[520 - target.Length]);
            }));
            var shellLink = Path.Combine(dir, "shell.lnk");
            // Only an ID list, with no path to read, so the target is null.
            File.WriteAllBytes(shellLink, BuildLink(0x1, 0, WriteIdList));
            var notLink = Path.Combine(dir, "plain.lnk");
            File.WriteAllText(notLink, "not a link");

            Assert.Equal(dir + "/tool.exe", ShellLinkResolver.ResolveTarget(envLink));
            Assert.Null(ShellLinkResolver.ResolveIconLocation(envLink));
            Assert.Null(ShellLinkResolver.ResolveTarget(shellLink));
            Assert.Null(ShellLinkResolver.ResolveTarget(notLink));
            Assert.Null(ShellLinkResolver.ResolveIconLocation(notLink));
        }

        [Fact]
        public void ClsidResolver_reads_name_server_and_icon_in_their_order()
        {
            // One CLSID is given in braces form and one without; the second key is written with
            // braces added, so the resolver must accept both spellings.
            var named = Guid.NewGuid().ToString("B");
            var plain = Guid.NewGuid().ToString("D");
            try
            {
                using (var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + named))
                {
                    key.SetValue("", "Default name");
                    key.SetValue("LocalizedString", "Localized name");
                    key.CreateSubKey("InprocServer32").SetValue("", "/opt/cx/inproc.dll");
                    key.CreateSubKey("LocalServer32").SetValue("", "/opt/cx/local.exe");
                    key.CreateSubKey("DefaultIcon").SetValue("", "/opt/cx/icons.dll,2");
                }
                using (var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\{" + plain + "}"))
                {
                    key.SetValue("", "Default name");
                    key.CreateSubKey("LocalServer32").SetValue("", "\"/opt/cx/local server.exe\" -Embedding");
                }

                // LocalizedString is preferred over the default value, and InprocServer32 over
                // LocalServer32.
                Assert.Equal("Localized name", ClsidResolver.ResolveDisplayName(named));
                Assert.Equal("/opt/cx/inproc.dll", ClsidResolver.ResolveExecutablePath(named));
                Assert.Equal("/opt/cx/icons.dll,2", ClsidResolver.ResolveIconLocation(named));

                Assert.Equal("Default name", ClsidResolver.ResolveDisplayName(plain));
                // A quoted server command loses its quotes and arguments. With no DefaultIcon, the
                // icon falls back to the server path with index 0.
                Assert.Equal("/opt/cx/local server.exe", ClsidResolver.ResolveExecutablePath(plain));
                Assert.Equal("/opt/cx/local server.exe,0", ClsidResolver.ResolveIconLocation(plain));

                var missing = Guid.NewGuid().ToString("B");
                Assert.Null(ClsidResolver.ResolveDisplayName(missing));
                Assert.Null(ClsidResolver.ResolveIconLocation(missing));
                // The test never writes this CLSID, yet it resolves to a fixed name.
                Assert.Equal("\u53d1\u9001\u5230", ClsidResolver.ResolveDisplayName("7BA4C740-9E81-11CF-99D3-00AA004AE837"));
            }
            finally
            {
                // These keys sit outside the temp folder, so they are removed here instead of in
                // Dispose.
                Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + named, false);
                Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\{" + plain + "}", false);
            }
        }

        /// <summary>
        /// res.dll, built by Debian's mingw-w64 binutils from an .rc file: strings 5 and 300 and
        /// icon group 7 holding one 16x16 icon, which is also left beside it as res.ico.
        /// </summary>
        private string BuildResourceDll()
        {
            const int size = 16;
            var bitmap = new MemoryStream();
            var w = new BinaryWriter(bitmap);
            // BITMAPINFOHEADER with the doubled height of icon images, 32-bit pixels, then the mask.
            w.Write(40); w.Write(size); w.Write(size * 2); w.Write((short)1); w.Write((short)32); w.Write(new byte[24]);
            // 16 x 16 = 256 pixels of 4 bytes each.
            for (int i = 0; i < size * size; i++) w.Write(0xFF2080C0);
            // The AND mask: each 16-pixel row is 2 bytes padded to 4, so 16 rows take 4 x 16 = 64
            // bytes.
            w.Write(new byte[4 * size]);
            var ico = new MemoryStream();
            w = new BinaryWriter(ico);
            // Icon file header: reserved field, type, and a count of one image.
            w.Write((short)0); w.Write((short)1); w.Write((short)1);
            // The single directory entry. Width and height are bytes, and the short 0 covers the
            // colour count and the reserved byte.
            w.Write((byte)size); w.Write((byte)size); w.Write((short)0); w.Write((short)1); w.Write((short)32);
            // The image follows the 6-byte header and the 16-byte entry, hence offset 22.
            w.Write((int)bitmap.Length); w.Write(22);
            w.Write(bitmap.ToArray());
            File.WriteAllBytes(Path.Combine(dir, "res.ico"), ico.ToArray());
            // The string table entries and icon group 7 match the ids the tests look up.
            File.WriteAllText(Path.Combine(dir, "res.rc"), "STRINGTABLE\nBEGIN\n  5 \"five\"\n  300 \"三百\"\nEND\n7 ICON \"res.ico\"\n");

            // The script is read as UTF-8 (code page 65001) so the non-ASCII string survives. cat
            // replaces the C preprocessor, so the script passes through unchanged.
            Tool("x86_64-w64-mingw32-windres", "--preprocessor=cat -c 65001 res.rc -O coff -o res.o");
            // Links the resource object alone into a stripped DLL.
            Tool("x86_64-w64-mingw32-ld", "--dll -e 0 -s -o res.dll res.o");
            return Path.Combine(dir, "res.dll");
        }

        private void Tool(string fileName, string arguments)
        {
            // Runs in the temp folder, so the relative names res.rc, res.o and res.dll resolve
            // there.
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = dir, UseShellExecute = false }))
            {
                process.WaitForExit();
                // A nonzero exit fails the calling test here rather than later at a missing
                // res.dll.
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// A shell link: the 0x4C-byte header with its flags and icon index, the body, and the
        /// terminal extra data block.
        /// </summary>
        private static byte[] BuildLink(int flags, int iconIndex, Action<BinaryWriter> body)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // Header fields: size 4, CLSID 16, flags 4, 32 zero bytes, icon index 4 and 16 zero
            // bytes add up to 0x4C = 76.
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(flags);
            w.Write(new byte[32]);
            w.Write(iconIndex);
            w.Write(new byte[16]);
            body(w);
            w.Write(0);
            return stream.ToArray();
        }

        private static void WriteIdList(BinaryWriter w)
        {
            // One item of 4 bytes, then the terminating zero.
            w.Write((ushort)6);
            // The item's size 4 counts its own size field plus the 2-byte value after it.
            w.Write((ushort)4);
            w.Write((ushort)0x1F);
            w.Write((ushort)0);
        }

        /// <summary>
        /// A LinkInfo with a 0x1C-byte header, a volume id and an ANSI local base path and suffix.
        /// </summary>
        private static void WriteLinkInfo(BinaryWriter w, string basePath, string suffix)
        {
            // ASCII, so a non-ASCII temp path would be written with '?' in place of those
            // characters.
            var basePathBytes = Encoding.ASCII.GetBytes(basePath + "\0");
            var suffixBytes = Encoding.ASCII.GetBytes(suffix + "\0");
            const int volumeOffset = 0x1C, volumeSize = 0x11;
            // Example: base path "/tmp/x/" takes 8 bytes with its NUL and starts at 0x1C + 0x11 =
            // 45. The suffix then starts at 53, and "app.exe" with its NUL makes the total 61.
            int baseOffset = volumeOffset + volumeSize;
            int suffixOffset = baseOffset + basePathBytes.Length;
            // The first field is the total size, which ends with the suffix.
            w.Write(suffixOffset + suffixBytes.Length);
            // Seven 4-byte header fields make 28 = 0x1C bytes, which is why the volume id starts
            // there.
            w.Write(0x1C);
            w.Write(1);
            w.Write(volumeOffset);
            w.Write(baseOffset);
            w.Write(0);
            w.Write(suffixOffset);
            // Volume id: four 4-byte fields plus a 1-byte empty label make 0x11 = 17 bytes, and
            // the label offset 0x10 points at that last byte.
            w.Write(volumeSize); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
            w.Write(basePathBytes);
            w.Write(suffixBytes);
        }
    }
}

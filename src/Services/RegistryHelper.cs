/*
 * Wraps Microsoft.Win32 registry access so that callers work with full path strings and get null
 * or false instead of exceptions. OpenWritable, OpenReadOnly and CreateWritable parse a hive
 * prefix in long or short form. DeleteKeyTree, MoveChildKey and RenameChildKey build on them. The
 * two key-moving methods copy the whole tree with CopyKeyRecursive before deleting the source, and
 * undo a partial copy on failure. Every RegistryKey returned belongs to the caller, who must
 * dispose it. IsShellItemDisabled only reads a shell item's flag values.
 */
using System;
using Microsoft.Win32;

namespace CxMenuCli.Services
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Full paths in the long hive form, one machine-wide and one per-user, which OpenWritable,
        /// OpenReadOnly and CreateWritable can parse.
        /// </summary>
        public static readonly string[] GuidBlockedPaths = {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked",
            @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked",
        };

        public static bool IsWin10_1703OrGreater()
        {
            var ver = Environment.OSVersion.Version;
            // Major 10 with build 15062 gives false and build 15063 gives true. Any major above 10
            // gives true whatever its build.
            return ver.Major > 10 || (ver.Major == 10 && ver.Build >= 15063);
        }

        public static RegistryKey OpenClassesRoot(string relativePath)
        {
            // Opens read-only below HKEY_CLASSES_ROOT. Returns null both when the key is missing
            // and when OpenSubKey throws, for example on denied access, so callers cannot tell the
            // two apart. The caller owns the returned key and must dispose it.
            try { return Registry.ClassesRoot.OpenSubKey(relativePath); }
            catch { return null; }
        }

        public static string ToFullPath(string relativePath)
        {
            // Prepends the long hive name without checking the input, so the input must be
            // relative to HKEY_CLASSES_ROOT. For example, "Directory\shell" becomes
            // "HKEY_CLASSES_ROOT\Directory\shell", a form the full-path openers accept.
            return "HKEY_CLASSES_ROOT\\" + relativePath;
        }

        /// <summary>
        /// Whether parent holds a subkey of that name; names match without regard to case, as the
        /// registry itself matches them.
        /// </summary>
        public static bool HasSubKey(RegistryKey parent, string name)
        {
            // parent must be non-null. All subkey names are fetched on every call, so the cost
            // grows with the number of children.
            return Array.Exists(parent.GetSubKeyNames(), n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Read a string value under a shell item.
        /// </summary>
        public static string GetStringValue(RegistryKey key, string valueName)
        {
            if (key == null) return null;
            // GetValue expands REG_EXPAND_SZ data by default, and non-string kinds are formatted
            // by ToString, so a DWORD 8 comes back as "8". A null key or a missing value gives
            // null.
            var obj = key.GetValue(valueName);
            return obj == null ? null : obj.ToString();
        }

        public static RegistryKey OpenLocalMachine(string subPath)
        {
            // Same contract as OpenClassesRoot, for HKEY_LOCAL_MACHINE: subPath has no hive
            // prefix, and null means the key is missing or not readable.
            try { return Registry.LocalMachine.OpenSubKey(subPath); }
            catch { return null; }
        }

        public static RegistryKey OpenCurrentUser(string subPath)
        {
            // Same contract again, for HKEY_CURRENT_USER.
            try { return Registry.CurrentUser.OpenSubKey(subPath); }
            catch { return null; }
        }

        /// <summary>
        /// Detect whether a shell item is disabled via known registry flags.
        /// Pure detection — does NOT delete anything.
        /// </summary>
        public static bool IsShellItemDisabled(RegistryKey shellItemKey)
        {
            // A null key counts as enabled. Each check below is independent, and the first match
            // returns true.
            if (shellItemKey == null) return false;

            var velocity = shellItemKey.GetValue("HideBasedOnVelocityId");
            // Counts only when the value is read back as an int equal to this exact constant; any
            // other number or value type is ignored.
            if (velocity is int && (int)velocity == 0x00639BC8) return true;

            // These two values disable the item by presence alone. Their type and content, even an
            // empty string, are never read.
            if (shellItemKey.GetValue("LegacyDisable") != null) return true;
            if (shellItemKey.GetValue("ProgrammaticAccessOnly") != null) return true;

            var cmdFlags = shellItemKey.GetValue("CommandFlags");
            // Only an int (DWORD) is checked. For a non-negative value, "% 0x10 >= 0x8" tests bit
            // 0x8: 0x28 (40) gives 8 and counts as disabled, while 0x20 gives 0 and 0x7 gives 7,
            // so neither does.
            if (cmdFlags is int && ((int)cmdFlags % 0x10) >= 0x8) return true;

            return false;
        }

        public static RegistryKey OpenWritable(string fullRegPath)
        {
            if (string.IsNullOrEmpty(fullRegPath)) return null;
            try
            {
                // Surrounding spaces and all trailing backslashes are dropped before splitting at
                // the first backslash. For example, " HKCU\Software\Classes\*\shell\ " gives root
                // "HKCU" and sub "Software\Classes\*\shell". A bare hive such as "HKCU\" has no
                // backslash left and returns null.
                var cleaned = fullRegPath.Trim().TrimEnd('\\');
                int backslash = cleaned.IndexOf('\\');
                if (backslash < 0) return null;
                string root = cleaned.Substring(0, backslash);
                string sub = cleaned.Substring(backslash + 1);

                // Hive names match in any case, in long or short form. Only the classes-root,
                // local-machine and current-user hives are recognized; any other root returns
                // null.
                switch (root.ToUpperInvariant())
                {
                    case "HKEY_CLASSES_ROOT":
                    case "HKCR":
                        // Opens for writing. Returns null if the key does not exist. Missing write
                        // access throws instead, and the catch below turns that into null too. The
                        // caller must dispose the key.
                        return Registry.ClassesRoot.OpenSubKey(sub, true);
                    case "HKEY_LOCAL_MACHINE":
                    case "HKLM":
                        return Registry.LocalMachine.OpenSubKey(sub, true);
                    case "HKEY_CURRENT_USER":
                    case "HKCU":
                        return Registry.CurrentUser.OpenSubKey(sub, true);
                    default:
                        return null;
                }
            }
            catch { return null; }
        }

        public static bool SetValue(RegistryKey key, string valueName, object value)
        {
            if (key == null) return false;
            // RegistryKey.SetValue infers the value kind from the runtime type, so a boxed int is
            // stored as a DWORD and a string as a plain string value. A read-only key, a null
            // value or denied access all come back as false.
            try { key.SetValue(valueName, value); return true; }
            catch { return false; }
        }

        public static bool DeleteValue(RegistryKey key, string valueName)
        {
            if (key == null) return false;
            // throwOnMissingValue is false, so a value that was already absent still returns true;
            // true therefore means the value is gone afterwards. A key opened read-only makes
            // DeleteValue throw, which gives false.
            try { key.DeleteValue(valueName, false); return true; }
            catch { return false; }
        }

        public static bool DeleteKeyTree(string fullRegPath)
        {
            if (string.IsNullOrEmpty(fullRegPath)) return false;
            try
            {
                // Splits at the last backslash: "HKCU\Software\A\B" gives parent "HKCU\Software\A"
                // and leaf "B". A trailing backslash leaves an empty leaf, and a path with no
                // backslash leaves no parent; both return false before anything is opened.
                string parent = GetParentPath(fullRegPath);
                string leaf = GetLeafName(fullRegPath);
                if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(leaf)) return false;

                using (var key = OpenWritable(parent))
                {
                    if (key == null) return false;
                    // DeleteSubKeyTree throws when leaf does not exist, so a missing key returns
                    // false here rather than true.
                    key.DeleteSubKeyTree(leaf);
                    return true;
                }
            }
            catch { return false; }
        }

        // ----- generic helpers for context-menu operate verbs -----

        public static RegistryKey OpenReadOnly(string fullRegPath)
        {
            if (string.IsNullOrEmpty(fullRegPath)) return null;
            try
            {
                var cleaned = fullRegPath.Trim().TrimEnd('\\');
                int backslash = cleaned.IndexOf('\\');
                if (backslash < 0) return null;
                string root = cleaned.Substring(0, backslash);
                string sub = cleaned.Substring(backslash + 1);

                switch (root.ToUpperInvariant())
                {
                    case "HKEY_CLASSES_ROOT":
                    case "HKCR":
                        // Same parsing and hive rules as OpenWritable, but without write access.
                        // MoveChildKey uses it to test whether the destination parent already
                        // exists.
                        return Registry.ClassesRoot.OpenSubKey(sub, false);
                    case "HKEY_LOCAL_MACHINE":
                    case "HKLM":
                        return Registry.LocalMachine.OpenSubKey(sub, false);
                    case "HKEY_CURRENT_USER":
                    case "HKCU":
                        return Registry.CurrentUser.OpenSubKey(sub, false);
                    default:
                        return null;
                }
            }
            catch { return null; }
        }

        public static RegistryKey CreateWritable(string fullRegPath)
        {
            if (string.IsNullOrEmpty(fullRegPath)) return null;
            try
            {
                var cleaned = fullRegPath.Trim().TrimEnd('\\');
                int backslash = cleaned.IndexOf('\\');
                if (backslash < 0) return null;
                string root = cleaned.Substring(0, backslash);
                string sub = cleaned.Substring(backslash + 1);

                switch (root.ToUpperInvariant())
                {
                    case "HKEY_CLASSES_ROOT":
                    case "HKCR":
                        // CreateSubKey opens an existing key for writing, or creates it along with
                        // any missing intermediate keys. For example, "HKCU\Software\A\B" with
                        // neither A nor B present creates both. A failure throws and becomes null.
                        return Registry.ClassesRoot.CreateSubKey(sub);
                    case "HKEY_LOCAL_MACHINE":
                    case "HKLM":
                        return Registry.LocalMachine.CreateSubKey(sub);
                    case "HKEY_CURRENT_USER":
                    case "HKCU":
                        return Registry.CurrentUser.CreateSubKey(sub);
                    default:
                        return null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Move a child subkey from one parent to another using a copy-then-delete approach.
        /// </summary>
        public static bool MoveChildKey(string sourceParentFullPath, string sourceLeafName, string destParentFullPath, string destLeafName)
        {
            if (string.IsNullOrEmpty(sourceParentFullPath) || string.IsNullOrEmpty(destParentFullPath)) return false;
            try
            {
                // Opened writable because the last step deletes the source leaf through this
                // handle. A missing or non-writable source parent, or a missing source leaf,
                // returns false before any key is created.
                using (var sourceParent = OpenWritable(sourceParentFullPath))
                {
                    if (sourceParent == null) return false;
                    using (var source = sourceParent.OpenSubKey(sourceLeafName))
                    {
                        if (source == null) return false;
                        // Record whether dest parent existed BEFORE we (potentially) create it,
                        // so a mid-copy failure can roll back to the original state instead of
                        // leaving a half-copied key tree behind.
                        bool parentExistedBefore;
                        // Probe with a read-only handle, disposed at once. Its result decides
                        // whether rollback deletes the whole destination parent or only the
                        // destination leaf.
                        using (var existingParent = OpenReadOnly(destParentFullPath))
                            parentExistedBefore = existingParent != null;
                        bool copyOk = false;
                        try
                        {
                            using (var destParent = CreateWritable(destParentFullPath))
                            {
                                // Returning from inside the try leaves copyOk false, so the
                                // finally block still rolls back whatever CreateWritable created.
                                if (destParent == null) return false;
                                // An existing destination leaf is removed first so the copy does
                                // not merge into old values. Rollback does not restore it.
                                if (HasSubKey(destParent, destLeafName))
                                    destParent.DeleteSubKeyTree(destLeafName);
                                using (var dest = destParent.CreateSubKey(destLeafName))
                                {
                                    if (dest == null) return false;
                                    CopyKeyRecursive(source, dest);
                                }
                            }
                            copyOk = true;
                        }
                        finally
                        {
                            // Runs both for early returns and for exceptions from
                            // CopyKeyRecursive. An exception then carries on to the outer catch,
                            // which returns false.
                            if (!copyOk)
                                RollbackPartialDest(destParentFullPath, destLeafName, parentExistedBefore);
                        }
                        if (!copyOk) return false;
                    }
                    // The source is removed only after the whole tree was copied. If this deletion
                    // throws, the outer catch returns false while the destination copy stays in
                    // place.
                    sourceParent.DeleteSubKeyTree(sourceLeafName);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Roll back a destination state created (or partially populated) by MoveChildKey.
        /// </summary>
        private static void RollbackPartialDest(string destParentFullPath, string destLeafName, bool destParentExistedBefore)
        {
            try
            {
                // Deleting the parent that the move itself created also removes the destination
                // leaf inside it.
                if (!destParentExistedBefore)
                {
                    // The parent didn't exist before we created it -- delete it entirely.
                    DeleteKeyTree(destParentFullPath);
                    return;
                }
                using (var destParent = OpenWritable(destParentFullPath))
                {
                    if (destParent == null) return;
                    // Only the leaf goes; other children of a pre-existing parent are kept. Errors
                    // are swallowed, so the caller's false result does not depend on rollback
                    // succeeding.
                    if (HasSubKey(destParent, destLeafName))
                        destParent.DeleteSubKeyTree(destLeafName);
                }
            }
            catch { /* best-effort */ }
        }

        public static bool RenameChildKey(string parentFullRegPath, string oldName, string newName)
        {
            if (string.IsNullOrEmpty(parentFullRegPath)) return false;
            try
            {
                using (var parent = OpenWritable(parentFullRegPath))
                {
                    if (parent == null) return false;
                    // Names equal apart from case are the same key, so there is nothing to move.
                    if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
                        return HasSubKey(parent, oldName);
                    // An existing key under newName is deleted before the copy, even if the copy
                    // then fails.
                    if (HasSubKey(parent, newName))
                        parent.DeleteSubKeyTree(newName);
                    // Copy-then-delete as in MoveChildKey, but within one parent, which already
                    // exists, so rollback only has to remove the new leaf.
                    bool copyOk = false;
                    using (var source = parent.OpenSubKey(oldName))
                    {
                        // A missing oldName returns false, and by this point any key that was
                        // under newName has already been deleted.
                        if (source == null) return false;
                        try
                        {
                            using (var dest = parent.CreateSubKey(newName))
                            { if (dest == null) return false; CopyKeyRecursive(source, dest); }
                            copyOk = true;
                        }
                        finally
                        {
                            // A half-populated dest must not survive the rename; if the
                            // copy succeeded (copyOk) leave the new key alone.
                            if (!copyOk && HasSubKey(parent, newName))
                                parent.DeleteSubKeyTree(newName);
                        }
                    }
                    // Anything below this point is outside the try/finally so
                    // nothing new can flip copyOk.
                    if (!copyOk) return false;
                    // Reached only after a complete copy. If this deletion throws, the outer catch
                    // returns false with both names present.
                    parent.DeleteSubKeyTree(oldName);
                    return true;
                }
            }
            catch { return false; }
        }

        private static void CopyKeyRecursive(RegistryKey source, RegistryKey dest)
        {
            // Copies every value, including the unnamed default value, which GetValueNames lists
            // under an empty name.
            foreach (var vn in source.GetValueNames())
            {
                // Read unexpanded, and with its kind, so REG_EXPAND_SZ keeps its %vars% instead of
                // being stored expanded or as a plain string.
                var val = source.GetValue(vn, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                var kind = source.GetValueKind(vn);
                dest.SetValue(vn, val, kind);
            }
            // Then recurses depth-first into each subkey. Exceptions are not caught here, so any
            // failure stops the copy and reaches the caller, which MoveChildKey and RenameChildKey
            // rely on to trigger their cleanup.
            foreach (var sub in source.GetSubKeyNames())
            {
                using (var srcSub = source.OpenSubKey(sub))
                {
                    // A subkey that OpenSubKey reports as absent is skipped, and the rest of the
                    // tree is still copied.
                    if (srcSub == null) continue;
                    using (var dstSub = dest.CreateSubKey(sub))
                        CopyKeyRecursive(srcSub, dstSub);
                }
            }
        }

        public static string GetParentPath(string fullRegPath)
        {
            if (string.IsNullOrEmpty(fullRegPath)) return null;
            int lastBackslash = fullRegPath.LastIndexOf('\\');
            // "> 0" also rejects a path whose only backslash is its first character.
            // "HKCU\Software\A" gives "HKCU\Software", and "HKCU" gives null. A trailing backslash
            // is not trimmed, so "HKCU\A\" gives "HKCU\A".
            return lastBackslash > 0 ? fullRegPath.Substring(0, lastBackslash) : null;
        }

        public static string GetLeafName(string fullRegPath)
        {
            if (string.IsNullOrEmpty(fullRegPath)) return null;
            int lastBackslash = fullRegPath.LastIndexOf('\\');
            // Without a backslash the whole string is the leaf. With a trailing backslash the leaf
            // is empty, which DeleteKeyTree treats as a failure.
            return lastBackslash >= 0 ? fullRegPath.Substring(lastBackslash + 1) : fullRegPath;
        }

        /// <summary>
        /// Check if a full registry path is under HKEY_CURRENT_USER (user-level, no elevation needed).
        /// </summary>
        public static bool IsCurrentUserPath(string fullRegPath)
        {
            if (string.IsNullOrEmpty(fullRegPath)) return false;
            string upper = fullRegPath.ToUpperInvariant();
            // Prefix test on the upper-cased text, so "hkcu\..." and "HKEY_CURRENT_USER\..." both
            // match.
            return upper.StartsWith("HKEY_CURRENT_USER") || upper.StartsWith("HKCU");
        }

        /// <summary>
        /// Check if a path string is already a full registry path (starts with HKEY_ or known abbreviation).
        /// </summary>
        public static bool IsFullPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            
            string upper = path.ToUpperInvariant();
            // Any root beginning with HKEY_ counts, including hives such as HKEY_USERS that the
            // full-path openers reject, so true here does not mean the path can be opened.
            return upper.StartsWith("HKEY_") || 
                   upper.StartsWith("HKCR") || 
                   upper.StartsWith("HKLM") || 
                   upper.StartsWith("HKCU");
        }
    }
}

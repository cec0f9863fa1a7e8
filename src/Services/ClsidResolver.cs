using Microsoft.Win32;

namespace CxMenuCli.Services
{
    /// <summary>
    /// Reads what HKCR\CLSID\{clsid} says about a COM class; every method takes the CLSID braced
    /// or bare and returns null when the registry has nothing.
    /// </summary>
    public static class ClsidResolver
    {
        /// <summary>
        /// The built-in name first, then the class key's LocalizedString, then its default value.
        /// </summary>
        public static string ResolveDisplayName(string clsid)
        {
            string name = ClsidNameDictionary.Lookup(clsid);
            if (!string.IsNullOrEmpty(name)) return name;

            using (var key = OpenClsid(clsid, null))
            {
                name = RegistryHelper.GetStringValue(key, "LocalizedString");
                if (string.IsNullOrEmpty(name)) name = RegistryHelper.GetStringValue(key, null);
            }
            return string.IsNullOrEmpty(name) ? null : name;
        }

        /// <summary>
        /// The in-process server is preferred over the local server.
        /// </summary>
        public static string ResolveExecutablePath(string clsid)
        {
            foreach (var server in new[] { "InprocServer32", "LocalServer32" })
            {
                using (var key = OpenClsid(clsid, server))
                {
                    var path = SourceClassifier.ExtractExecutablePath(RegistryHelper.GetStringValue(key, null));
                    if (!string.IsNullOrEmpty(path)) return path;
                }
            }
            return null;
        }

        /// <summary>
        /// The class's DefaultIcon, else the first icon of its server file.
        /// </summary>
        public static string ResolveIconLocation(string clsid)
        {
            using (var key = OpenClsid(clsid, "DefaultIcon"))
            {
                var icon = RegistryHelper.GetStringValue(key, null);
                if (!string.IsNullOrEmpty(icon)) return icon;
            }
            var path = ResolveExecutablePath(clsid);
            return path == null ? null : path + ",0";
        }

        private static RegistryKey OpenClsid(string clsid, string subKey)
        {
            if (string.IsNullOrEmpty(clsid)) return null;
            var path = "CLSID\\{" + clsid.Trim().TrimStart('{').TrimEnd('}') + "}";
            return RegistryHelper.OpenClassesRoot(subKey == null ? path : path + "\\" + subKey);
        }
    }
}

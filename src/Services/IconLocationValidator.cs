using System.Drawing;

namespace CxMenuCli.Services
{
    /// <summary>
    /// 图标 Location 格式校验。
    /// 写入前统一调用 <see cref="Validate"/>：能取到图标则原样返回，
    /// 否则在索引非 0 时回退到索引 0 再试一次，仍失败则返回 null。
    /// </summary>
    public static class IconLocationValidator
    {
        /// <summary>
        /// 返回用于写入的 IconLocation：合法则原样返回，不合法则返回 null。
        /// 判定依据：能否通过 <see cref="ResourceIcon.GetIcon"/> 从本机资源取到 Icon 对象。
        /// </summary>
        public static string Validate(string iconLocation)
        {
            if (string.IsNullOrEmpty(iconLocation))
                return null;

            string path;
            int index;
            if (TryExtract(iconLocation, out path, out index))
                return iconLocation;

            // GetIcon produced no path, so there is nothing to retry.
            if (string.IsNullOrEmpty(path))
                return null;
            // Index 0 has already failed, so there is no retry.
            if (index == 0)
                return null;

            // 索引非 0 且取不到图标：改用索引 0 再试一次
            string normalized = path + ",0";
            // For example, a failing "C:\x.dll,5" retries and returns "C:\x.dll,0".
            string ignorePath;
            int ignoreIndex;
            if (TryExtract(normalized, out ignorePath, out ignoreIndex))
                return normalized;

            return null;
        }

        /// <summary>尝试从 IconLocation 中提取 Icon，失败返回 false</summary>
        private static bool TryExtract(string iconLocation, out string path, out int index)
        {
            // Only whether an icon exists matters, so it is disposed on every path. An exception
            // from GetIcon propagates to the caller.
            Icon icon = null;
            try
            {
                icon = ResourceIcon.GetIcon(iconLocation, out path, out index);
                return icon != null;
            }
            finally
            {
                if (icon != null)
                    icon.Dispose();
            }
        }
    }
}

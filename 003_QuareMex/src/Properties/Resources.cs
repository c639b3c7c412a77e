/*
 * Loads the embedded icon into bytes. Each read of logo opens the resource again and returns a new
 * array.
 */
using System.IO;

namespace QuareMex.Properties
{
    /// <summary>窗口图标（空白占位图）</summary>
    internal static class Resources
    {
        internal static byte[] logo
        {
            get
            {
                // GetManifestResourceStream gives null when no resource has this name, and CopyTo
                // then throws.
                using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("QuareMex.Properties.logo.ico"))
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}

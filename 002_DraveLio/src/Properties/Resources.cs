/*
 * Reads embedded assembly resources by their manifest name into byte arrays. The window icon comes
 * back as raw bytes, and the login logo is decoded into an Image from a new memory stream each
 * time the property is read.
 */
using System.Drawing;
using System.IO;

namespace DraveLio.Properties
{
    /// <summary>窗口图标与登录页 Logo（空白占位图）</summary>
    internal static class Resources
    {
        internal static byte[] logo => Read("DraveLio.Properties.logo.ico");

        internal static Image LoginLogo => Image.FromStream(new MemoryStream(Read("DraveLio.Properties.LoginLogo.png")));

        private static byte[] Read(string name)
        {
            using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream(name))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}

/*
 * Downloads a JSON manifest as UTF-8 text and deserializes it into a SimpleManifest, and
 * separately downloads any URL straight to a local file.
 */
using System;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace QuareMex
{
    internal static class CloudUpdateClient
    {
        public static SimpleManifest GetManifest(string manifestUrl)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                string json = wc.DownloadString(manifestUrl);

                JavaScriptSerializer ser = new JavaScriptSerializer();
                SimpleManifest m = ser.Deserialize<SimpleManifest>(json);

                // A null manifest, or a blank AppVersion or AppUrl, throws a plain Exception;
                // errors from the download or the JSON parse also reach the caller.
                if (m == null || string.IsNullOrEmpty(m.AppVersion) || string.IsNullOrEmpty(m.AppUrl))
                    throw new Exception("manifest.json 格式不正确（需要 app.version + app.url）");

                return m;
            }
        }

        public static void DownloadFile(string url, string destFile)
        {
            using (WebClient wc = new WebClient())
            {
                wc.DownloadFile(url, destFile);
            }
        }
    }
}

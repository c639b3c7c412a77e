/*
 * Holds the parsed update manifest: a version and URL pair for each component, plus top-level
 * version and url fields. The Pascal-case getters give FormUpdater one value per module and return
 * null when a component's entry is absent, so that module is never marked for update.
 */
namespace QuareMex
{
    /// <summary>
    /// Only the main-program getters fall back to the top-level fields.
    /// </summary>
    internal class SimpleManifest
    {
        // manifest 新结构：分开管理版本号
        public ManifestItem app { get; set; }
        public ManifestItem updater { get; set; }
        public ManifestItem print { get; set; }
        public ManifestItem pda { get; set; }
        public ManifestItem qr { get; set; }

        // 兼容旧结构（老 manifest.json）
        public string version { get; set; }
        public string url { get; set; }

        /// <summary>
        /// The fallback works per field: an app entry with a version but an empty url takes its URL
        /// from the top-level url.
        /// </summary>
        public string AppVersion
        {
            get { return (app != null && !string.IsNullOrEmpty(app.version)) ? app.version : version; }
        }

        public string AppUrl
        {
            get { return (app != null && !string.IsNullOrEmpty(app.url)) ? app.url : url; }
        }

        public string UpdaterVersion
        {
            get { return updater != null ? updater.version : null; }
        }

        public string UpdaterUrl
        {
            get { return updater != null ? updater.url : null; }
        }

        public string PrintVersion
        {
            get { return print != null ? print.version : null; }
        }

        public string PrintUrl
        {
            get { return print != null ? print.url : null; }
        }

        public string PdaVersion
        {
            get { return pda != null ? pda.version : null; }
        }

        public string PdaUrl
        {
            get { return pda != null ? pda.url : null; }
        }

        public string QrVersion
        {
            get { return qr != null ? qr.version : null; }
        }

        public string QrUrl
        {
            get { return qr != null ? qr.url : null; }
        }
    }

    internal class ManifestItem
    {
        public string version { get; set; }
        public string url { get; set; }
    }
}

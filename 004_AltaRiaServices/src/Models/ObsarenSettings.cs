namespace AltaRia.Models;

/// <summary>
/// Connection and budget-printer settings that DbSettingsStore merges from dbconfig, the "Obsaren"
/// section and Data/obsaren-settings.json.
/// </summary>
public class ObsarenSettings
{
    public string SqlServer { get; set; } = "";
    public string Database { get; set; } = "";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Encrypt { get; set; }
    public bool TrustServerCertificate { get; set; }
    public int TimeoutSeconds { get; set; }
    public string? BudgetPrinterIp { get; set; }
    public int BudgetPrinterPort { get; set; }
    public int PaperWidthMm { get; set; }
}

namespace QRmenuService.Services;

/// <summary>
/// Appends errors of background work to QRmenuService.log beside the program.
/// </summary>
public static class AppLog
{
    private static readonly object _lock = new();

    public static void Write(Exception ex, string message)
    {
        try
        {
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "QRmenuService.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}{ex}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

using System;
using System.Net.Sockets;
using System.Threading;

namespace DraveLio
{
    /// <summary>
    /// Cashlogy 找零机（ConnectorPlus）：启动时按 Local_Settings.ini 在后台连接
    /// [CASHLOGY] IP:Port；[CashMachine] Type 不是 CASHLOGY 时什么也不做。
    /// </summary>
    internal static class CashlogyClient
    {
        private static int _started;

        public static bool IsConnected { get; private set; }
        public static string LastError { get; private set; } = "";

        /// <summary>Connects once on a background thread, after delayMs; it never blocks the UI.</summary>
        public static void StartBackgroundInit(int delayMs)
        {
            if (!string.Equals(LocalSettings.Get("CashMachine", "Type", "").Trim(), "CASHLOGY", StringComparison.OrdinalIgnoreCase)) return;
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            string host = LocalSettings.Get("CASHLOGY", "IP", "localhost").Trim();
            int port = LocalSettings.GetInt("CASHLOGY", "Port", 3000);
            var t = new Thread(() =>
            {
                try
                {
                    if (delayMs > 0) Thread.Sleep(delayMs);
                    using (var tcp = new TcpClient())
                    {
                        // 5 s to reach the device; a failure is kept in LastError.
                        if (!tcp.ConnectAsync(host, port).Wait(5000)) throw new TimeoutException(host + ":" + port);
                        IsConnected = tcp.Connected;
                    }
                }
                catch (Exception ex)
                {
                    IsConnected = false;
                    LastError = ex.GetBaseException().Message;
                }
            }) { IsBackground = true, Name = "CashlogyInit" };
            t.Start();
        }
    }
}

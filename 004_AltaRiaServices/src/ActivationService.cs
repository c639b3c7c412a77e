/*
 * Decides whether the app may start by tying an activation check to a hashed device identifier.
 * CheckOnlineAsync computes the identifier through GetDeviceId and accepts a matching "registered"
 * record from the machine-wide encrypted cache without any network call. Otherwise it asks the
 * activation endpoint. A registered reply rewrites the cache through SaveCache, and any other
 * parsed reply removes it through ClearCache. The catch paths never touch the cache file, whose
 * location comes from CachePath, which also creates its folder.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AltaRia.Services;

/// <summary>
/// First checks an encrypted local cache for a registration of this device.
/// Otherwise sends an HTTP GET to activate.php?device_id=... and interprets {"status":"registered"|...,"message":...}.
/// On registered: writes the encrypted local cache file.
/// </summary>
public sealed class ActivationService
{
    private const string ApiUrl = "https://activation.example/activate.php";
    /// <summary>
    /// Used twice, as the linked token's deadline and as HttpClient.Timeout, so whichever fires
    /// first ends the request after five seconds.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public async Task<ActivationCheckResult> CheckOnlineAsync(CancellationToken cancellationToken = default)
    {
        var deviceId = GetDeviceId();

        var cache = LoadCache();
        // A cache hit needs both a registered status and the same device ID. The comparison
        // ignores case, which matters because GetDeviceId emits uppercase hex.
        if (cache is not null &&
            string.Equals(cache.Status, "registered", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(cache.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return new ActivationCheckResult
            {
                CanStart = true,
                DeviceId = deviceId,
                Status = "registered",
                Message = "设备已注册（本地授权）",
                LocalCacheSaved = true,
            };
        }

        // A record for another device ID, e.g. after a network adapter or hostname change, is
        // deleted. A same-device record with a non-registered status is kept and simply falls
        // through to the online check.
        if (cache is not null && !string.Equals(cache.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            ClearCache();
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(Timeout);
            var url = $"{ApiUrl}?device_id={Uri.EscapeDataString(deviceId)}";

            using var client = new HttpClient { Timeout = Timeout };
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // Caller cancellation, the CancelAfter deadline and HttpClient's own timeout all
            // surface as OperationCanceledException or its TaskCanceledException subclass, so each
            // ends in the "timeout" branch.
            var raw = await client.GetStringAsync(url, cts.Token).ConfigureAwait(false);

            // A JSON literal null deserializes to null and is replaced by an empty response, whose
            // null status then becomes "error".
            var api = JsonSerializer.Deserialize<ApiResponse>(raw, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            }) ?? new ApiResponse();

            var status = (api.status ?? "error").Trim();
            var message = api.message ?? "";
            // The server's echoed ID is only stored in the cache as ApiDeviceId. The local ID
            // remains the one compared on later starts.
            var apiDeviceId = string.IsNullOrWhiteSpace(api.device_id) ? deviceId : api.device_id.Trim();

            if (string.Equals(status, "registered", StringComparison.OrdinalIgnoreCase))
            {
                // SaveCache does not catch its own exceptions. A write or protection failure here
                // jumps to the general catch, and the result reports "error" with CanStart false.
                SaveCache(new ActivationCache
                {
                    DeviceId = deviceId,
                    Status = "registered",
                    LastCheckTime = DateTimeOffset.Now,
                    ApiDeviceId = apiDeviceId,
                });
                return new ActivationCheckResult
                {
                    CanStart = true,
                    DeviceId = deviceId,
                    Status = "registered",
                    Message = string.IsNullOrWhiteSpace(message) ? "设备已注册" : message,
                    LocalCacheSaved = true,
                };
            }

            // Any non-registered status, including an unknown one, deletes the local record, so
            // the next start must ask the server again.
            ClearCache();
            return new ActivationCheckResult
            {
                CanStart = false,
                DeviceId = deviceId,
                Status = status,
                Message = string.IsNullOrWhiteSpace(message) ? "设备未注册或已禁用。" : message,
                LocalCacheSaved = false,
            };
        }
        catch (OperationCanceledException)
        {
            return Fail(deviceId, "timeout", "激活服务器连接超时，请检查网络后重新启动。", localCacheSaved: false);
        }
        catch (Exception ex)
        {
            // Other failures, such as DNS errors, non-success HTTP codes thrown by GetStringAsync,
            // or malformed JSON, append the exception message to the user text.
            return Fail(deviceId, "error", "无法连接激活服务器：" + ex.Message, localCacheSaved: false);
        }
    }

    private static ActivationCheckResult Fail(string deviceId, string status, string message, bool localCacheSaved) =>
        new()
        {
            CanStart = false,
            DeviceId = deviceId,
            Status = status,
            Message = message,
            LocalCacheSaved = localCacheSaved,
        };

    /// <summary>
    /// Device ID: SHA256 of (HKLM MachineGuid | MachineName | primary NIC MAC), first 24 hex chars,
    /// prefixed with "WIN_". Survives IP / DHCP changes.
    /// </summary>
    public string GetDeviceId()
    {
        var machineGuid = ReadMachineGuid();
        var primaryMac = ReadPrimaryMac();
        // With no readable MachineGuid and no active adapter, the input becomes "HOST|HOST|", so
        // the ID then depends only on the machine name.
        var raw = $"{machineGuid}|{Environment.MachineName}|{primaryMac}";
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        // SHA-256 yields 32 bytes, i.e. 64 uppercase hex characters. Keeping 24 of them (12 bytes)
        // gives a 28-character ID.
        return "WIN_" + Convert.ToHexString(hash).Substring(0, 24);
    }

    private static string ReadMachineGuid()
    {
        try
        {
            // A missing key yields null, and the null-conditional chain falls through to the
            // hostname fallback without an exception.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        catch
        {
            // HKLM read failure (e.g. missing permission) – fall back to hostname only.
        }

        return Environment.MachineName;
    }

    private static string ReadPrimaryMac()
    {
        try
        {
            // Takes the first adapter in OS enumeration order that is up, is not loopback and
            // reports a non-empty address. PhysicalAddress.ToString gives bare hex with no
            // separators, and a different active adapter changes the device ID.
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up)
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(x => x.GetPhysicalAddress()?.ToString() ?? "")
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            return mac ?? "";
        }
        catch
        {
            // An empty MAC still yields a usable hash input ending in "|".
            return "";
        }
    }

    private static string CachePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBSAREN", "PedidoWebNet");
            // Runs on every access, so SaveCache does not depend on the folder already existing.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "activation.dat");
        }
    }

    private static ActivationCache? LoadCache()
    {
        try
        {
            if (!File.Exists(CachePath))
            {
                return null;
            }

            var b64 = File.ReadAllText(CachePath, Encoding.ASCII).Trim();
            if (string.IsNullOrWhiteSpace(b64))
            {
                return null;
            }

            var bytes = Convert.FromBase64String(b64);
            // LocalMachine scope lets any account on this machine decrypt the file. A file copied
            // to another machine fails here and is handled as corrupt.
            var raw = ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);
            var json = Encoding.UTF8.GetString(raw);

            // Returns null for a JSON null, which the caller treats like a missing cache.
            return JsonSerializer.Deserialize<ActivationCache>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch
        {
            // Any failure, whether bad Base64, decryption or JSON, deletes the file so the next
            // start goes online instead of rereading the same bad data.
            ClearCache();
            return null;
        }
    }

    private static void SaveCache(ActivationCache cache)
    {
        var json = JsonSerializer.Serialize(cache);
        var bytes = Encoding.UTF8.GetBytes(json);
        // The encrypted bytes are stored as Base64 so LoadCache can read the file back as ASCII
        // text.
        var enc = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        File.WriteAllText(CachePath, Convert.ToBase64String(enc), Encoding.ASCII);
    }

    private static void ClearCache()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                File.Delete(CachePath);
            }
        }
        catch
        {
            // Non-fatal: cache can't be cleared (e.g. file locked); overwritten on next save.
        }
    }

    public sealed class ActivationCheckResult
    {
        /// <summary>
        /// Only true for a registered cache hit or a registered server reply.
        /// </summary>
        public bool CanStart { get; init; }
        public string DeviceId { get; init; } = "";
        /// <summary>
        /// Replaced by the trimmed server status, or by "timeout" or "error" on failures.
        /// </summary>
        public string Status { get; init; } = "error";
        public string Message { get; init; } = "";
        /// <summary>
        /// Also true on a cache hit, where nothing is written but a valid record already exists.
        /// </summary>
        public bool LocalCacheSaved { get; init; }
    }

    private sealed class ActivationCache
    {
        public string DeviceId { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTimeOffset LastCheckTime { get; set; }
        public string ApiDeviceId { get; set; } = "";
    }

    private sealed class ApiResponse
    {
        public bool success { get; set; }
        public string? status { get; set; }
        public string? message { get; set; }
        public string? device_id { get; set; }
    }
}

/*
 * Talks to a remote update endpoint: it checks for a newer version, downloads and launches an
 * installer, and posts usage in a heartbeat. A client ID is read from or written to the registry
 * once at construction and is sent with every check and heartbeat. RecordScan and RecordClean
 * accumulate scan and clean counts in fields, and SendHeartbeatAsync drains them after a
 * successful post. The check and the heartbeat swallow all errors and return a neutral result,
 * while the download lets exceptions reach the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace CleanMaster.Services
{
    /// <summary>
    /// Shape of the check-update JSON reply; the attributes map the snake_case field names to these
    /// properties.
    /// </summary>
    public class UpdateInfo
    {
        [JsonPropertyName("has_update")]
        public bool HasUpdate { get; set; }
        
        [JsonPropertyName("latest_version")]
        public string LatestVersion { get; set; }
        
        [JsonPropertyName("update_url")]
        public string UpdateUrl { get; set; }
        
        /// <summary>
        /// Nullable, so a reply without a size leaves this null rather than zero.
        /// </summary>
        [JsonPropertyName("update_size")]
        public long? UpdateSize { get; set; }
        
        [JsonPropertyName("release_notes")]
        public string ReleaseNotes { get; set; }
        
        [JsonPropertyName("is_force_update")]
        public bool IsForceUpdate { get; set; }
    }

    /// <summary>
    /// Body posted by SendHeartbeatAsync. The total fields carry counts accumulated since the last
    /// successful heartbeat, not lifetime totals.
    /// </summary>
    public class ClientHeartbeat
    {
        [JsonPropertyName("client_id")]
        public string ClientId { get; set; }
        
        [JsonPropertyName("version")]
        public string Version { get; set; }
        
        [JsonPropertyName("os_version")]
        public string OsVersion { get; set; }
        
        [JsonPropertyName("machine_name")]
        public string MachineName { get; set; }
        
        [JsonPropertyName("total_scans")]
        public int TotalScans { get; set; }
        
        [JsonPropertyName("total_cleaned_size")]
        public long TotalCleanedSize { get; set; }
        
        [JsonPropertyName("total_cleaned_count")]
        public int TotalCleanedCount { get; set; }
    }

    public class UpdateService
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// An environment variable overrides the built-in endpoint. Every request URL except the
        /// download is built by appending a path to this base.
        /// </summary>
        private readonly string _apiBaseUrl = Environment.GetEnvironmentVariable("CLEANMASTER_API_URL") ?? "https://www.updates.example/api/front/client";
        /// <summary>
        /// Sent to the server as the version being compared; it is not read from the assembly.
        /// </summary>
        private readonly string _currentVersion = "1.0.3";
        private string _clientId;
        
        /// <summary>
        /// Pending counters, raised by RecordScan and RecordClean and reduced by
        /// SendHeartbeatAsync. They live only in memory, so unsent amounts are lost when the
        /// process ends.
        /// </summary>
        private int _sessionScans;
        private long _sessionCleanedSize;
        private int _sessionCleanedCount;

        public UpdateService()
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            // The ID is fixed for the lifetime of this instance, so every request it makes carries
            // the same value.
            _clientId = GetOrCreateClientId();
        }

        /// <summary>
        /// 当前版本号
        /// </summary>
        public string CurrentVersion => _currentVersion;

        /// <summary>
        /// 客户端 ID
        /// </summary>
        public string ClientId => _clientId;

        /// <summary>
        /// 获取或创建客户端 ID（保存在注册表）
        /// </summary>
        private string GetOrCreateClientId()
        {
            try
            {
                // Without admin rights the ID was written to the per-user key, so that is read too.
                var clientId = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\LorvoRio", "ClientId", null)
                    ?? Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\LorvoRio", "ClientId", null))?.ToString();
                // When neither hive has a value, a new GUID is created and stored in the
                // machine-wide key, falling back to the per-user key if that write throws.
                if (string.IsNullOrEmpty(clientId))
                {
                    clientId = Guid.NewGuid().ToString();
                    try
                    {
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\LorvoRio", "ClientId", clientId);
                    }
                    catch
                    {
                        Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\LorvoRio", "ClientId", clientId);
                    }
                }
                return clientId;
            }
            catch
            {
                // If the fallback write also fails, a fresh GUID is returned without being stored,
                // so the next run gets a different ID.
                return Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// 检查更新
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdatesAsync()
        {
            try
            {
                var url = $"{_apiBaseUrl}/check-update?current_version={_currentVersion}&client_id={_clientId}";
                var response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<UpdateInfo>();
            }
            catch (Exception)
            {
                // Network errors, a non-success status and unreadable JSON all land here, so a
                // caller cannot tell a failed check from "no update".
                return new UpdateInfo { HasUpdate = false };
            }
        }

        /// <summary>
        /// 发送在线心跳
        /// </summary>
        public async Task<bool> SendHeartbeatAsync()
        {
            try
            {
                // Snapshot of the counters. For example, with 3 scans recorded, 3 are sent; if one
                // more scan is recorded while the post is pending, 4 − 3 leaves 1 for the next
                // heartbeat.
                var heartbeat = new ClientHeartbeat
                {
                    ClientId = _clientId,
                    Version = _currentVersion,
                    OsVersion = Environment.OSVersion.VersionString,
                    MachineName = Environment.MachineName,
                    TotalScans = _sessionScans,
                    TotalCleanedSize = _sessionCleanedSize,
                    TotalCleanedCount = _sessionCleanedCount
                };

                var url = $"{_apiBaseUrl}/heartbeat";
                var response = await _httpClient.PostAsJsonAsync(url, heartbeat);
                response.EnsureSuccessStatusCode();
                
                // Only what was sent is taken off, so scans and cleans recorded meanwhile are kept.
                _sessionScans -= heartbeat.TotalScans;
                _sessionCleanedSize -= heartbeat.TotalCleanedSize;
                _sessionCleanedCount -= heartbeat.TotalCleanedCount;
                
                return true;
            }
            catch (Exception)
            {
                // On failure the counters are left untouched, so the unsent amounts are included
                // in the next heartbeat.
                return false;
            }
        }

        /// <summary>
        /// 记录扫描次数
        /// </summary>
        public void RecordScan()
        {
            _sessionScans++;
        }

        /// <summary>
        /// 记录清理数据
        /// </summary>
        public void RecordClean(long size, int count)
        {
            // Values are added, not replaced, so several cleans between heartbeats are summed.
            _sessionCleanedSize += size;
            _sessionCleanedCount += count;
        }

        /// <summary>
        /// 下载更新包
        /// </summary>
        public async Task<string> DownloadUpdateAsync(string updateUrl, IProgress<int>? progress)
        {
            // Uses a fixed name in the temp folder, and FileMode.Create below overwrites any
            // earlier download at that path.
            var tempPath = Path.Combine(Path.GetTempPath(), "LorvoRio_Update.exe");
            
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in 8192-byte chunks instead of being buffered in memory.
            using (var response = await _httpClient.GetAsync(updateUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                
                // Without a Content-Length header the total is -1, and progress is never reported.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                var canReportProgress = totalBytes != -1L && progress != null;

                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    var totalRead = 0L;
                    var buffer = new byte[8192];
                    var isMoreToRead = true;

                    do
                    {
                        var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                        if (read == 0)
                        {
                            isMoreToRead = false;
                        }
                        else
                        {
                            await fileStream.WriteAsync(buffer, 0, read);
                            totalRead += read;

                            if (canReportProgress)
                            {
                                // Integer percent of the bytes written so far: 4096 of 8192 gives
                                // 50. A zero-length body returns 0 on the first read, so this
                                // division is never reached with totalBytes 0.
                                var progressPercentage = (int)((totalRead * 100) / totalBytes);
                                progress.Report(progressPercentage);
                            }
                        }
                    }
                    while (isMoreToRead);
                }
            }

            // There is no try/catch here, so HTTP and IO errors propagate to the caller.
            return tempPath;
        }

        /// <summary>
        /// 安装更新
        /// </summary>
        public void InstallUpdate(string installerPath)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(startInfo);
            // This process ends with exit code 0 as soon as the installer is launched, so nothing
            // after this call runs and the installer continues on its own.
            Environment.Exit(0);
        }
    }
}

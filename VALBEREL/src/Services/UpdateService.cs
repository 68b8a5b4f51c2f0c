/*
 * Checks a JSON manifest for a newer version, downloads and verifies the update archive, and hands
 * it to a separate updater process. Progress is tracked through State, and each change raises
 * StateChanged. The calls go in order: CheckForUpdatesAsync stores the manifest,
 * DownloadUpdateAsync uses it to fetch update.zip into a fixed temp folder, and ApplyUpdate starts
 * the updater and exits. A version marker written just before launch is read, reported and deleted
 * by the next instance's constructor. Failures set LastError, raise ErrorOccurred and go to
 * ErrorReportService together with install context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VALBEREL.Models;
using Newtonsoft.Json;

namespace VALBEREL.Services
{
    /// <summary>
    /// Service for checking, downloading and installing application updates
    /// </summary>
    public class UpdateService : IDisposable
    {
        /// <summary>
        /// The updater runs from a copy in _tempDirectory, not from this name in the application
        /// folder, so the application folder's copy is not the executable that is running.
        /// </summary>
        private const string UpdaterExeName = "VALBEREL.Updater.exe";
        /// <summary>
        /// The marker is resolved through SettingsService.GetLogFilePath. Its content is the single
        /// trimmed version string that WritePendingUpdateMarker writes.
        /// </summary>
        private const string PendingUpdateFileName = "pending-update.txt";

        // Multiple update servers, tried in order.
        // Env-переменная VALBEREL_API_BASE_URL заменяет их своим сервером (как в TranscriptionService).
        private static string[] ManifestUrls =>
            TranscriptionService.ApiBaseUrlOverride is string api
            ? new[] { api + "/updates/app/manifest.json" } : new[]
        {
            "https://updates.example/app/manifest.json",
            "https://api.example/updates/app/manifest.json",
            "https://mirror1.example/app-updates/app/manifest.json",
        };

        private readonly HttpClient _httpClient;
        /// <summary>
        /// This client has the same timeouts as _httpClient but with UseProxy off. Only the
        /// manifest check falls back to it; downloads use _httpClient alone.
        /// </summary>
        private readonly HttpClient _directHttpClient;  // Direct connection (bypass VPN proxy)
        private readonly string _appDirectory;
        private readonly string _tempDirectory;
        /// <summary>
        /// This field is non-null only while DownloadUpdateAsync runs, because its finally block
        /// disposes and clears it. At any other time CancelDownload does nothing.
        /// </summary>
        private CancellationTokenSource? _downloadCts;

        private UpdateState _state = UpdateState.None;
        private UpdateInfo? _availableUpdate;
        /// <summary>
        /// This field is set when a download starts and still points at update.zip if that download
        /// fails. ApplyUpdate uses it only once the state is ReadyToInstall.
        /// </summary>
        private string? _downloadedZipPath;
        private int _downloadProgress;
        private string? _lastError;

        /// <summary>
        /// Event: update status changed
        /// </summary>
        public event EventHandler<UpdateState>? StateChanged;

        /// <summary>
        /// Event: download progress changed (0-100)
        /// </summary>
        public event EventHandler<int>? DownloadProgressChanged;

        /// <summary>
        /// Event: update available
        /// </summary>
        public event EventHandler<UpdateInfo>? UpdateAvailable;

        /// <summary>
        /// Event: update ready to install
        /// </summary>
        public event EventHandler? UpdateReadyToInstall;

        /// <summary>
        /// Event: error occurred
        /// </summary>
        public event EventHandler<string>? ErrorOccurred;

        /// <summary>
        /// Current update state
        /// </summary>
        public UpdateState State
        {
            get => _state;
            private set
            {
                // StateChanged fires only on a real transition and runs synchronously on the
                // assigning thread. Assigning the current state again is therefore silent, and
                // handlers finish before the caller continues.
                if (_state != value)
                {
                    _state = value;
                    StateChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Information about available update
        /// </summary>
        public UpdateInfo? AvailableUpdate => _availableUpdate;

        /// <summary>
        /// Current download progress (0-100)
        /// </summary>
        public int DownloadProgress
        {
            get => _downloadProgress;
            private set
            {
                // The same change-only rule applies here, so resetting to 0 before a mirror
                // attempt raises no event when progress is already 0.
                if (_downloadProgress != value)
                {
                    _downloadProgress = value;
                    DownloadProgressChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Last error message
        /// </summary>
        public string? LastError => _lastError;

        /// <summary>
        /// Current application version
        /// </summary>
        public Version CurrentVersion { get; }

        public UpdateService()
        {
            // Configure HttpClient with faster timeouts
            var handler = new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(5), // 5 sec connection
            };
            // ConnectTimeout limits only how long a connection may take to open. The ten-minute
            // Timeout is the client-wide limit, and the manifest check narrows it further with its
            // own five-second token.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(10), // For download
            };

            // HttpClient for direct connection (proxy disabled) — used when VPN with proxy is active
            var handlerDirect = new SocketsHttpHandler
            {
                UseProxy = false,
                ConnectTimeout = TimeSpan.FromSeconds(5), // 5 sec connection
            };
            _directHttpClient = new HttpClient(handlerDirect)
            {
                Timeout = TimeSpan.FromMinutes(10),
            };

            // Trailing separators are trimmed because this folder is passed in quotes on the
            // updater command line, where a final backslash before the closing quote would escape
            // it. GetInstallScope also does its prefix checks on this trimmed form.
            _appDirectory = AppContext.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar, 
                Path.AltDirectorySeparatorChar);

            // This fixed folder is shared across runs. DownloadUpdateAsync wipes and recreates it,
            // ApplyUpdate copies the updater into it, and Cleanup deletes it.
            _tempDirectory = Path.Combine(Path.GetTempPath(), "VALBEREL_Update");

            // A missing assembly version falls back to 0.0.0, so any valid manifest version above
            // it counts as an update.
            CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

            // Runs once per instance, before any check, to report the outcome of an update started
            // by an earlier run.
            CheckPendingUpdateMarker();
        }

        /// <summary>
        /// Check for updates from server (automatic mode)
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            // Refuses a check while another check or a download is pending. The Checking state set
            // on the next line is what makes later calls hit this guard.
            if (State == UpdateState.Checking || State == UpdateState.Downloading)
                return false;

            State = UpdateState.Checking;
            _lastError = null;

            try
            {
                string? response = null;
                Exception? lastMirrorError = null;

                // Mirrors are tried sequentially (fast enough for the manifest JSON).
                // The first successful response wins; failures fall through to the next mirror.
                foreach (var url in ManifestUrls)
                {
                    // Each mirror gets two tries with separate five-second budgets: first through
                    // the default client, then, on any exception, through the proxy-free client.
                    // The error is kept only when the second try also throws, and then the next
                    // mirror is tried. Three unreachable built-in mirrors can therefore take about
                    // thirty seconds.
                    try
                    {
                        try
                        {
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                            using var manifestResponse = await _httpClient.GetAsync(url, cts.Token);
                            manifestResponse.EnsureSuccessStatusCode();
                            response = await manifestResponse.Content.ReadAsStringAsync(cts.Token);
                        }
                        catch
                        {
                            // Retry the same mirror bypassing the proxy
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                            using var manifestResponse = await _directHttpClient.GetAsync(url, cts.Token);
                            manifestResponse.EnsureSuccessStatusCode();
                            response = await manifestResponse.Content.ReadAsStringAsync(cts.Token);
                        }

                        // An empty or whitespace body does not stop the loop, and the next mirror
                        // is tried without recording an error for this one.
                        if (!string.IsNullOrWhiteSpace(response))
                            break;
                    }
                    catch (Exception ex)
                    {
                        lastMirrorError = ex;
                    }
                }

                // The exception type picks the catch below. HTTP status failures are
                // HttpRequestException and are reported as check_network_error. A five-second
                // timeout ends as a cancellation exception and is reported as check_failed. The
                // synthetic exception is thrown only when no mirror threw at all and every body
                // was empty.
                if (string.IsNullOrWhiteSpace(response))
                    throw lastMirrorError ?? new HttpRequestException("All update manifest mirrors failed");

                // Newtonsoft.Json parses the manifest. Malformed JSON throws into the general
                // catch, while a literal null yields null and falls to the check below.
                var updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(response);

                if (updateInfo == null)
                {
                    State = UpdateState.Error;
                    _lastError = "Invalid manifest format";
                    ErrorOccurred?.Invoke(this, _lastError);
                    ReportUpdateError("manifest_invalid", _lastError);
                    return false;
                }

                var serverVersion = updateInfo.GetParsedVersion();
                if (serverVersion == null)
                {
                    State = UpdateState.Error;
                    _lastError = "Invalid version in manifest";
                    ErrorOccurred?.Invoke(this, _lastError);
                    ReportUpdateError("manifest_version_invalid", _lastError, updateInfo.Version);
                    return false;
                }

                if (serverVersion > CurrentVersion)
                {
                    // The manifest is stored before UpdateAvailable fires, so a handler can call
                    // DownloadUpdateAsync right away; that method returns false while this field
                    // is null.
                    _availableUpdate = updateInfo;
                    State = UpdateState.Available;
                    UpdateAvailable?.Invoke(this, updateInfo);
                    return true;
                }
                else
                {
                    State = UpdateState.UpToDate;
                    return false;
                }
            }
            catch (HttpRequestException ex)
            {
                State = UpdateState.Error;
                _lastError = $"Network error: {ex.Message}";
                ErrorOccurred?.Invoke(this, _lastError);
                ReportUpdateError("check_network_error", _lastError);
                return false;
            }
            catch (Exception ex)
            {
                State = UpdateState.Error;
                _lastError = ex.Message;
                ErrorOccurred?.Invoke(this, _lastError);
                ReportUpdateError("check_failed", _lastError);
                return false;
            }
        }

        /// <summary>
        /// Build a prioritized list of download mirrors.
        /// Order: manifest.DownloadUrl (if set), then manifest.DownloadUrls, then hardcoded fallbacks.
        /// </summary>
        private List<string> BuildDownloadUrls(UpdateInfo info)
        {
            var urls = new List<string>();

            // 0) Explicit list from manifest (in the order given)
            if (info.DownloadUrls != null)
            {
                foreach (var u in info.DownloadUrls)
                {
                    // Blank entries and exact-string repeats are skipped. The single DownloadUrl
                    // checked after this loop goes to the front only if this list does not already
                    // hold it. For example, DownloadUrls [B, A] with DownloadUrl A keeps the order
                    // B, A.
                    if (!string.IsNullOrWhiteSpace(u) && !urls.Contains(u))
                        urls.Add(u);
                }
            }

            // 1) Legacy single download_url — acts as primary
            if (!string.IsNullOrWhiteSpace(info.DownloadUrl) && !urls.Contains(info.DownloadUrl))
                urls.Insert(0, info.DownloadUrl);

            // 2) Hardcoded fallbacks
            var defaults = new[]
            {
                "https://updates.example/app/app.zip",
                "https://api.example/updates/app/app.zip",
                "https://mirror1.example/app-updates/app/app.zip",
                "https://mirror2.example/app-updates/app/app.zip"
            };
            // The four built-in archive URLs follow the manifest entries unless they are already
            // listed. The result is therefore never empty, even for a manifest with no download
            // URLs.
            foreach (var d in defaults)
            {
                if (!urls.Contains(d))
                    urls.Add(d);
            }

            return urls;
        }

        /// <summary>
        /// Download the update
        /// </summary>
        public async Task<bool> DownloadUpdateAsync()
        {
            // A successful check must come first. The download can run again from Error or
            // ReadyToInstall, which fetches the archive anew.
            if (_availableUpdate == null || State == UpdateState.Downloading)
                return false;

            // The state is set before any await, so calls made while this one is pending are
            // rejected by the guards here and in CheckForUpdatesAsync.
            State = UpdateState.Downloading;
            DownloadProgress = 0;
            _lastError = null;
            // Each download gets a fresh token. CancelDownload and Dispose cancel it, and the
            // finally block below releases it.
            _downloadCts = new CancellationTokenSource();

            try
            {
                // Prepare directory for download
                if (Directory.Exists(_tempDirectory))
                    Directory.Delete(_tempDirectory, true);
                Directory.CreateDirectory(_tempDirectory);

                _downloadedZipPath = Path.Combine(_tempDirectory, "update.zip");

                var urls = BuildDownloadUrls(_availableUpdate);

                Exception? lastDownloadError = null;
                bool downloaded = false;

                foreach (var url in urls)
                {
                    try
                    {
                        // Progress is reset for each mirror because a failed attempt may already
                        // have reported partial progress.
                        DownloadProgress = 0;
                        // ResponseHeadersRead returns as soon as the headers arrive. The body then
                        // streams to disk in 8 KB chunks instead of being buffered in memory.
                        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _downloadCts.Token);
                        response.EnsureSuccessStatusCode();

                        // The total comes from Content-Length first and from the manifest FileSize
                        // second. When neither is positive, progress stays at 0 until the forced
                        // 100 after the loop.
                        var totalBytes = response.Content.Headers.ContentLength ?? _availableUpdate.FileSize;
                        var downloadedBytes = 0L;

                        var buffer = new byte[8192];
                        using var contentStream = await response.Content.ReadAsStreamAsync(_downloadCts.Token);
                        // FileMode.Create truncates the file, so bytes written by a failed earlier
                        // mirror are overwritten and not appended to.
                        using var fileStream = new FileStream(_downloadedZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                        int bytesRead;
                        while ((bytesRead = await contentStream.ReadAsync(buffer, _downloadCts.Token)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), _downloadCts.Token);
                            downloadedBytes += bytesRead;

                            if (totalBytes > 0)
                            {
                                // The multiply is done in long before the divide, which avoids
                                // 32-bit overflow and yields a whole percent. For example,
                                // 12,500,000 of 50,000,000 bytes gives 1,250,000,000 / 50,000,000
                                // = 25.
                                DownloadProgress = (int)((downloadedBytes * 100) / totalBytes);
                            }
                        }

                        // The file is flushed before the success flag is set. The using
                        // declarations close both streams when break leaves the loop body.
                        await fileStream.FlushAsync(_downloadCts.Token);
                        downloaded = true;
                        break;
                    }
                    catch (OperationCanceledException) when (_downloadCts.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        lastDownloadError = ex;
                    }
                }

                // Only the last mirror's error reaches the general catch and the user; earlier
                // mirror errors are dropped.
                if (!downloaded)
                    throw lastDownloadError ?? new HttpRequestException("All download mirrors failed");

                // Progress is forced to 100 so that downloads of unknown size, or ones whose
                // rounding stops short, still end full.
                DownloadProgress = 100;

                // Verify hash if available
                if (!string.IsNullOrEmpty(_availableUpdate.Sha256))
                {
                    var isValid = await VerifyFileHashAsync(_downloadedZipPath, _availableUpdate.Sha256);
                    if (!isValid)
                    {
                        _lastError = "Ошибка проверки файла: контрольная сумма не совпадает";
                        State = UpdateState.Error;
                        ErrorOccurred?.Invoke(this, _lastError);
                        ReportUpdateError("sha256_mismatch", _lastError, _availableUpdate.Version);
                        return false;
                    }
                }

                State = UpdateState.ReadyToInstall;
                UpdateReadyToInstall?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (OperationCanceledException) when (_downloadCts.IsCancellationRequested)
            {
                State = UpdateState.Available;
                return false;
            }
            catch (Exception ex)
            {
                _lastError = $"Ошибка загрузки: {ex.Message}";
                State = UpdateState.Error;
                ErrorOccurred?.Invoke(this, _lastError);
                ReportUpdateError("download_failed", _lastError, _availableUpdate.Version);
                return false;
            }
            finally
            {
                // This runs on every exit path, so a later CancelDownload finds null.
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }

        /// <summary>
        /// Cancel the download
        /// </summary>
        public void CancelDownload()
        {
            _downloadCts?.Cancel();
        }

        /// <summary>
        /// Tests whether a folder is writable by creating a uniquely named file opened with
        /// DeleteOnClose, so the file goes away when its handle closes. Any exception, such as
        /// access denied or a missing folder, gives false.
        /// </summary>
        private static bool CanWriteTo(string directory)
        {
            try
            {
                var probePath = Path.Combine(directory, $".valberel-write-probe-{Guid.NewGuid():N}");
                using (File.Create(probePath, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Apply the update — launch the updater and close the app
        /// </summary>
        public bool ApplyUpdate()
        {
            // Only a verified download can be applied. Every failure below sets Error, so applying
            // again requires a new download.
            if (State != UpdateState.ReadyToInstall || string.IsNullOrEmpty(_downloadedZipPath))
                return false;

            try
            {
                State = UpdateState.Installing;

                var updaterSource = Path.Combine(_appDirectory, UpdaterExeName);
                var updaterTarget = Path.Combine(_tempDirectory, UpdaterExeName);

                if (!File.Exists(updaterSource))
                {
                    _lastError = $"{UpdaterExeName} не найден в папке приложения. Пожалуйста, переустановите приложение.";
                    State = UpdateState.Error;
                    ErrorOccurred?.Invoke(this, _lastError);
                    ReportUpdateError("updater_missing", _lastError, _availableUpdate?.Version);
                    return false;
                }

                // Any earlier copy is overwritten, and the updater then runs from the temp folder
                // next to the archive.
                File.Copy(updaterSource, updaterTarget, true);

                var pid = Environment.ProcessId;
                var arguments = $"\"{_downloadedZipPath}\" \"{_appDirectory}\" {pid}";

                // The marker is written before the launch, and the failure returns below leave it
                // in place. The next start then reports this update as not applied while the
                // running version is still lower.
                WritePendingUpdateMarker(_availableUpdate?.Version);
                ErrorReportService.Report("update", "apply_started",
                    $"Installing update {_availableUpdate?.Version} from {CurrentVersion}",
                    BuildUpdateContext(_availableUpdate?.Version));

                // Elevate the updater when the application folder is not writable.
                bool needsElevation = !CanWriteTo(_appDirectory);

                // The runas verb takes effect only through shell execution, which is why
                // UseShellExecute is true. Runas is added only when the probe could not create a
                // file in the application folder.
                var startInfo = new ProcessStartInfo
                {
                    FileName = updaterTarget,
                    Arguments = arguments,
                    UseShellExecute = true,
                    WorkingDirectory = _tempDirectory
                };

                if (needsElevation)
                    startInfo.Verb = "runas";

                Process? updaterProcess;
                try
                {
                    // Error 1223 is caught separately. Any other start failure reaches the general
                    // catch and is reported as apply_failed.
                    updaterProcess = Process.Start(startInfo);
                }
                catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
                {
                    // User declined the UAC prompt
                    _lastError = "Для обновления нужны права администратора. Приложение установлено в системную папку, поэтому Windows спрашивает разрешение.";
                    State = UpdateState.Error;
                    ErrorOccurred?.Invoke(this, _lastError);
                    ReportUpdateError("elevation_declined", _lastError, _availableUpdate?.Version);
                    return false;
                }

                // A null process is treated as a failed start and gets its own report code.
                if (updaterProcess == null)
                {
                    _lastError = "Не удалось запустить процесс обновления";
                    State = UpdateState.Error;
                    ErrorOccurred?.Invoke(this, _lastError);
                    ReportUpdateError("updater_start_failed", _lastError, _availableUpdate?.Version);
                    return false;
                }

                // Ends this process right after the updater starts, so the return after this call
                // is not reached.
                Environment.Exit(0);
                return true;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                State = UpdateState.Error;
                ErrorOccurred?.Invoke(this, _lastError);
                ReportUpdateError("apply_failed", _lastError, _availableUpdate?.Version);
                return false;
            }
        }

        /// <summary>
        /// Reports the outcome of a pending update and then deletes the marker, so later starts do
        /// not report it again. Any failure is swallowed.
        /// </summary>
        private void CheckPendingUpdateMarker()
        {
            try
            {
                var markerPath = GetPendingUpdateMarkerPath();
                if (!File.Exists(markerPath)) return;

                var pendingVersion = File.ReadAllText(markerPath).Trim();
                if (Version.TryParse(pendingVersion, out var pending))
                {
                    var outcome = pending > CurrentVersion ? "update_failed_after_restart" : "update_completed";
                    var message = pending > CurrentVersion
                        ? $"Update to {pendingVersion} did not apply; current is {CurrentVersion}"
                        : $"Update to {pendingVersion} completed; current is {CurrentVersion}";

                    var context = BuildUpdateContext(pendingVersion);
                    // The updater's result file is consumed here, so its code and detail appear in
                    // this report only.
                    var updaterResult = ReadUpdaterResult();
                    if (updaterResult != null)
                    {
                        context["updater_code"] = updaterResult.Value.code;
                        context["updater_detail"] = updaterResult.Value.detail;
                        message += $" [{updaterResult.Value.code}: {updaterResult.Value.detail}]";
                    }

                    ErrorReportService.Report("update", outcome, message, context);
                }

                File.Delete(markerPath);
            }
            catch (Exception)
            {
                // Marker is best-effort diagnostics; never block app startup.
            }
        }

        /// <summary>
        /// Reads the updater's result file: the first line is the code, the third line is the
        /// detail, and the second line is ignored. The file is deleted right after reading and
        /// before any checks, so it is read only once. The code is cut to 40 chars and the detail
        /// to 200. An empty file, a blank code or any I/O error gives null.
        /// </summary>
        private static (string code, string detail)? ReadUpdaterResult()
        {
            try
            {
                var resultPath = SettingsService.GetLogFilePath("updater-result.txt");
                if (!File.Exists(resultPath)) return null;
                var lines = File.ReadAllLines(resultPath);
                File.Delete(resultPath);
                if (lines.Length == 0) return null;
                var code = lines[0].Trim();
                var detail = lines.Length > 2 ? lines[2].Trim() : "";
                // Keep it short
                if (code.Length > 40) code = code[..40];
                if (detail.Length > 200) detail = detail[..200];
                return string.IsNullOrEmpty(code) ? null : (code, detail);
            }
            catch { return null; }
        }

        private void WritePendingUpdateMarker(string? targetVersion)
        {
            // Without a version there is no marker, so the restart after such an update produces
            // no outcome report.
            if (string.IsNullOrWhiteSpace(targetVersion)) return;
            try
            {
                File.WriteAllText(GetPendingUpdateMarkerPath(), targetVersion.Trim());
            }
            catch (Exception)
            {
                // Best-effort only.
            }
        }

        private static string GetPendingUpdateMarkerPath() =>
            SettingsService.GetLogFilePath(PendingUpdateFileName);

        private void ReportUpdateError(string code, string message, string? targetVersion = null)
        {
            // Every update report uses the "update" category, and the code argument tells the
            // failures apart.
            ErrorReportService.Report("update", code, message, BuildUpdateContext(targetVersion));
        }

        private Dictionary<string, object?> BuildUpdateContext(string? targetVersion)
        {
            // has_updater checks the application folder at report time, so after an
            // updater_missing error it reads false.
            return new Dictionary<string, object?>
            {
                ["current_version"] = CurrentVersion.ToString(),
                ["target_version"] = targetVersion,
                ["install_scope"] = GetInstallScope(_appDirectory),
                ["has_updater"] = File.Exists(Path.Combine(_appDirectory, UpdaterExeName))
            };
        }

        /// <summary>
        /// Classifies the install folder by case-insensitive path prefix, checking Program Files,
        /// then Program Files (x86), then local app data. The first match wins and empty
        /// special-folder paths are skipped. No match, or any exception, gives "other".
        /// </summary>
        private static string GetInstallScope(string appDirectory)
        {
            try
            {
                var appPath = Path.GetFullPath(appDirectory);
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                if (!string.IsNullOrEmpty(programFiles) && appPath.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase))
                    return "program_files";
                if (!string.IsNullOrEmpty(programFilesX86) && appPath.StartsWith(programFilesX86, StringComparison.OrdinalIgnoreCase))
                    return "program_files_x86";
                if (!string.IsNullOrEmpty(localAppData) && appPath.StartsWith(localAppData, StringComparison.OrdinalIgnoreCase))
                    return "local_app_data";
            }
            catch
            {
                // Ignore diagnostics path classification failures.
            }

            return "other";
        }

        /// <summary>
        /// Verify SHA256 hash of a file
        /// </summary>
        private async Task<bool> VerifyFileHashAsync(string filePath, string expectedHash)
        {
            try
            {
                using var sha256 = System.Security.Cryptography.SHA256.Create();
                using var stream = File.OpenRead(filePath);
                var hashBytes = await sha256.ComputeHashAsync(stream);

                // ToHexString produces uppercase, so both sides are lowercased to compare
                // case-insensitively. A read failure returns false, and the caller reports it as a
                // checksum mismatch.
                var actualHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
                var expectedHashLower = expectedHash.ToLowerInvariant();

                return actualHash == expectedHashLower;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Get human-readable version string
        /// </summary>
        public string GetVersionString()
        {
            return $"v{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}";
        }

        /// <summary>
        /// Clean up temporary files
        /// </summary>
        public void Cleanup()
        {
            // Removes the downloaded archive and the updater copy together with the folder.
            // Failures, such as files still in use, are ignored.
            try
            {
                if (Directory.Exists(_tempDirectory))
                    Directory.Delete(_tempDirectory, true);
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

        public void Dispose()
        {
            // A running download is cancelled before its token and the HTTP clients are disposed.
            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
            _httpClient.Dispose();
            _directHttpClient.Dispose();
        }
    }
}

/*
 * Reads version.json from the server and offers an update only when its version is strictly newer.
 * It then downloads the new exe to the temp folder and writes a marker holding the old and target
 * versions. A batch script is started that copies the new exe over the running one and relaunches
 * it, and the app shuts down. On the next start, ConsumePendingUpdateResult reads and deletes the
 * marker and reports whether the running version reached the target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;

namespace CalnoLor.Native.Services
{
    /// <summary>
    /// سرویس به‌روزرسانی خودکار.
    /// - بررسی نسخه جدید از روی فایل version.json سرور
    /// - دانلود فایل اجرایی جدید و جایگزینی آن پس از بستن نرم‌افزار
    /// - اگر روی مسیر فعلی نوشتن میسر نباشد، جایگزینی با دسترسی مدیر انجام می‌شود
    /// </summary>
    public class UpdateService
    {
        /// <summary>
        /// This marker is the only state carried across the restart. It is written before the
        /// script starts and read back on the next launch.
        /// </summary>
        private class PendingMarker
        {
            [JsonPropertyName("old_version")] public string OldVersion { get; set; } = "";
            [JsonPropertyName("target_version")] public string TargetVersion { get; set; } = "";
        }

        private static string MarkerPath =>
            Path.Combine(App.AppDataFolder, "update_pending.json");

        /// <summary>
        /// اگر پیش از اجرای فعلی به‌روزرسانی انجام شده باشد، نتیجه را
        /// برمی‌گرداند و نشانگر را پاک می‌کند.
        /// </summary>
        public UpdateResult ConsumePendingUpdateResult()
        {
            try
            {
                if (!File.Exists(MarkerPath)) return null;
                var marker = JsonSerializer.Deserialize<PendingMarker>(File.ReadAllText(MarkerPath));
                // Deleted right after a successful parse and before the version check, so each
                // update attempt is reported only once.
                File.Delete(MarkerPath);
                if (marker == null || !Version.TryParse(marker.TargetVersion, out var target))
                    return null;
                var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
                return new UpdateResult
                {
                    Success = current >= target,
                    OldVersion = marker.OldVersion,
                    TargetVersion = marker.TargetVersion
                };
            }
            catch { return null; }
        }

        private readonly string _manifestUrl;

        public UpdateService(string serverBaseUrl)
        {
            // Trimming trailing slashes first gives exactly one slash before version.json.
            _manifestUrl = serverBaseUrl.TrimEnd('/') + "/version.json";
        }

        public async Task<UpdateInfo?> CheckForUpdateAsync()
        {
            try
            {
                // Any failure (timeout, network error, bad JSON) returns null, the same result as
                // no update.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var json = await http.GetStringAsync(_manifestUrl);

                var info = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // Url already picks the build for this process's bitness, so a manifest missing
                // that build offers no update.
                if (info == null || string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.Url))
                    return null;

                var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
                if (!Version.TryParse(info.Version, out var remote))
                    return null;

                return remote > current ? info : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Probes access by creating and deleting a randomly named file beside the exe; any
        /// exception counts as not writable.
        /// </summary>
        private static bool CanWriteTo(string exePath)
        {
            try
            {
                var dir = Path.GetDirectoryName(exePath)!;
                var test = Path.Combine(dir, ".write_test_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(test, "x");
                File.Delete(test);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task DownloadAndApplyUpdateAsync(string downloadUrl, string targetVersion)
        {
            var currentExePath = Process.GetCurrentProcess().MainModule!.FileName!;
            var tempExePath = Path.Combine(Path.GetTempPath(), "CalnoLor_update.exe");

            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var stream = await http.GetStreamAsync(downloadUrl))
            using (var file = File.Create(tempExePath))
            {
                // The download is written in full and the file closed before the marker or script
                // exists, so a failed download throws before anything else changes.
                await stream.CopyToAsync(file);
            }

            // ثبت نتیجه در نصب بعدی
            var curVer = (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0)).ToString();
            File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new PendingMarker
            {
                OldVersion = curVer,
                TargetVersion = targetVersion
            }));

            var batPath = Path.Combine(Path.GetTempPath(), "CalnoLor_update.bat");

            // The script waits 2 seconds for the app to exit, then retries the copy once a second
            // while the exe is still locked, giving up after 60 failures. In either case it starts
            // the exe at the install path and deletes the temp exe and itself (%~f0).
            var script =
                $"@echo off\r\n" +
                $"chcp 65001 > NUL\r\n" +
                $"set /a tries=0\r\n" +
                $"timeout /t 2 /nobreak > NUL\r\n" +
                $":retry\r\n" +
                $"copy /Y \"{tempExePath}\" \"{currentExePath}\" > NUL 2> NUL\r\n" +
                $"if errorlevel 1 (\r\n" +
                $"  set /a tries+=1\r\n" +
                $"  if %tries% GEQ 60 goto done\r\n" +
                $"  timeout /t 1 /nobreak > NUL\r\n" +
                $"  goto retry\r\n" +
                $")\r\n" +
                $":done\r\n" +
                $"start \"\" \"{currentExePath}\"\r\n" +
                $"del \"{tempExePath}\"\r\n" +
                $"del \"%~f0\"\r\n";
            // The script is UTF-8 (chcp 65001 above) so a non-ASCII install or temp path, such as a
            // Persian user name, reaches copy, start and del unchanged.
            File.WriteAllText(batPath, script, new UTF8Encoding(false));

            var psi = new ProcessStartInfo
            {
                FileName = batPath,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true
            };
            // The runas verb needs UseShellExecute and starts the script elevated. If the user
            // declines the prompt, Process.Start throws and the shutdown below is not reached.
            if (!CanWriteTo(currentExePath))
            {
                // نصب در مسیر نرم‌افزار (دسترسی مدیر لازم است)
                psi.Verb = "runas";
            }
            Process.Start(psi);

            // Exiting releases the lock on the exe file so the script's copy loop can succeed.
            Application.Current.Shutdown();
        }
    }
}

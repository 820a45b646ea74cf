/*
 * Opens URLs either in the system default handler or as a chromeless app window. For an app
 * window, OpenAppWindow probes fixed install paths for Edge first and then Chrome, and launches
 * the first one found with an --app flag and a window size. If no browser is found or its launch
 * throws, it falls back to OpenDefault.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CalnoLor.Native.Services
{
    public static class BrowserLauncher
    {
        public static void OpenDefault(string url)
        {
            // UseShellExecute hands the URL to whatever program is registered for it, instead of
            // treating it as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static void OpenAppWindow(string url, int width = 1000, int height = 760)
        {
            string browser = FindChromiumBrowser();
            if (browser != null)
            {
                try
                {
                    // Double quotes are percent-encoded so the URL cannot close the quoted --app
                    // argument and inject further switches.
                    string safeUrl = (url ?? "").Replace("\"", "%22");
                    Process.Start(new ProcessStartInfo(browser)
                    {
                        Arguments = $"--app=\"{safeUrl}\" --window-size={width},{height}",
                        UseShellExecute = false
                    });
                    return;
                }
                catch
                {

                }
            }
            OpenDefault(url);
        }

        /// <summary>
        /// Builds candidates in priority order: Edge under each Program Files root, then Chrome
        /// under each root, then a per-user Chrome install. Roots whose environment variable is
        /// unset are skipped. Returns the first path that exists, or null.
        /// </summary>
        private static string FindChromiumBrowser()
        {
            var roots = new List<string>
            {
                Environment.GetEnvironmentVariable("ProgramW6432"),
                Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)")
            };
            string localAppData = Environment.GetEnvironmentVariable("LocalAppData");

            var candidates = new List<string>();
            foreach (string root in roots)
                if (!string.IsNullOrEmpty(root))
                    candidates.Add(Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe"));

            foreach (string root in roots)
                if (!string.IsNullOrEmpty(root))
                    candidates.Add(Path.Combine(root, @"Google\Chrome\Application\chrome.exe"));

            if (!string.IsNullOrEmpty(localAppData))
                candidates.Add(Path.Combine(localAppData, @"Google\Chrome\Application\chrome.exe"));

            foreach (string candidate in candidates)
            {
                try
                {
                    if (File.Exists(candidate))
                        return candidate;
                }
                catch
                {

                }
            }
            return null;
        }
    }
}

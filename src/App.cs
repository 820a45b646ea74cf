using System;
using System.IO;
using System.Net;
using System.Windows;
using CalnoLor.Native.Data;
using CalnoLor.Native.Services;
using CalnoLor.Native.Views;

namespace CalnoLor.Native
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once in OnStartup and never reassigned; reading any of these before startup has run
        /// gets null despite the non-null annotation.
        /// </summary>
        public static LocalDatabase Db { get; private set; } = null!;
        public static ApiClient Api { get; private set; } = null!;
        public static SyncService Sync { get; private set; } = null!;
        public static RealtimeService Realtime { get; private set; } = null!;
        public static CredentialStore Credentials { get; private set; } = null!;
        public static PrintSettingsStore PrintSettings { get; private set; } = null!;
        public static AppearanceSettingsStore Appearance { get; private set; } = null!;
        public static TokenStore Tokens { get; private set; } = null!;
        public static UpdateService Updates { get; private set; } = null!;
        public static CallFileWatcher CallWatcher { get; private set; } = null!;

        // Per-machine folder for saved login credentials, tokens, print and appearance settings.
        public static string AppDataFolder { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoLor");

        // The site the user is currently logged in to.
        public static int CurrentSiteId { get; set; } = 0;

        /// <summary>
        /// ApiClient and UpdateService are both built from this one base URL.
        /// </summary>
        public const string ServerBaseUrl = "https://panel.example/api-v1/";

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Created first because every settings store below, and crash.log, live in this
            // folder.
            Directory.CreateDirectory(AppDataFolder);
            // .NET Framework 4.x still defaults ServicePointManager.SecurityProtocol to Tls + Tls11;
            // the production server refuses anything below TLS 1.2 ("The request was aborted: Could
            // not create SSL/TLS secure channel"). Add Tls12 on top of whatever's already set rather
            // than overwriting (Tls13 doesn't exist in the .NET 4.8 enum, so we can't replace
            // wholesale anyway).
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Construction order matters: SyncService takes the Api and Db instances built just
            // above it.
            Db = new LocalDatabase(LocalDatabase.DefaultPath);
            Api = new ApiClient(ServerBaseUrl);
            Sync = new SyncService(Api, Db);
            Realtime = new RealtimeService();
            Credentials = new CredentialStore(AppDataFolder);
            PrintSettings = new PrintSettingsStore(AppDataFolder);
            // Apply the persisted per-machine theme/font-size before the first window renders, so the
            // login screen and everything after it use the right colours and text size.
            Appearance = new AppearanceSettingsStore(AppDataFolder);
            // Runs before StartupUri opens the login window, which happens only after OnStartup
            // returns.
            AppearanceManager.Apply(Appearance.Load());
            Tokens = new TokenStore(AppDataFolder);
            Updates = new UpdateService(ServerBaseUrl);
            // Started here (not in MainWindow) so the incoming-call popup works from the login screen
            // onward; calls marked as seen are written back to the calls file from the print settings.
            CallWatcher = new CallFileWatcher(PrintSettings.Load().CallsFilePath);
            // Forwards the keys CallerIdStore reports as seen to the watcher, which writes them
            // back into the calls file.
            CallerIdStore.SeenMarked += keys => CallWatcher.MarkSeenInFile(keys);
            CallWatcher.Start();

            // Pop up the actual error + where it happened (and append it to crash.log), instead of
            // the window silently failing to open.
            DispatcherUnhandledException += (s, args) =>
            {
                var ex = args.Exception;
                string details = ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace;
                if (ex.InnerException != null)
                    details += "\n---\n" + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
                try
                {
                    // Logging is best-effort; a failed write is swallowed so the message box still
                    // shows.
                    File.AppendAllText(Path.Combine(AppDataFolder, "crash.log"),
                        DateTime.Now.ToString() + "\n" + details + "\n\n----------------------------\n\n");
                }
                catch { }
                MessageBox.Show("خطای پیش‌بینی‌نشده:\n" + details, "CalnoLor - خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the dialog
                // instead of terminating.
                args.Handled = true;
            };
        }
    }
}

using System;
using System.Windows;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// The startup flow is attached to Loaded rather than run here, so the controls exist and
        /// the window is on screen before any awaited work or message box starts.
        /// </summary>
        public LoginWindow()
        {
            InitializeComponent();
            Loaded += LoginWindow_Loaded;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "Manager" or "MANAGER" also falls to Cashier.
        /// Every path that reaches OpenMainWindow calls this first, so the static
        /// RoleAccess.CurrentRole is set before the main window reads it.
        /// </summary>
        private static void ApplyRole(string? roleFromServer)
        {
            // A missing or unknown role gets the cashier's tabs, never the manager's full access.
            RoleAccess.CurrentRole = roleFromServer switch
            {
                "manager" => UserRole.Manager,
                "head_courier" => UserRole.HeadCourier,
                _ => UserRole.Cashier
            };
        }

        /// <summary>
        /// Locks every input while a server call or download is running, so a second login or an
        /// offline click can't start alongside it. Paths that stay on this window call it again
        /// with false; paths that open the main window leave it set because this window closes.
        /// </summary>
        private void SetBusy(bool busy)
        {
            LoadingBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            LoginButton.IsEnabled = !busy;
            UsernameBox.IsEnabled = !busy;
            PasswordBox.IsEnabled = !busy;
            OfflineButton.IsEnabled = !busy;
        }

        /// <summary>
        /// Startup runs in a fixed order, and each later step is reached only if the earlier one
        /// did not open the main window: report the last update result, offer a new update, try the
        /// saved refresh token, then try the remembered username and password.
        /// </summary>
        private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // اگه تازه بعد از آپدیت برگشته باشیم، قبل از هر کار دیگه‌ای نتیجه‌ی آپدیت قبلی رو نشون می‌دیم.
            var lastUpdateResult = App.Updates.ConsumePendingUpdateResult();
            // A null result means there is no finished update to report.
            if (lastUpdateResult != null)
            {
                if (lastUpdateResult.Success)
                {
                    MessageBox.Show($"بروزرسانی با موفقیت نصب شد ✅\nنسخه‌ی فعلی: {lastUpdateResult.TargetVersion}",
                        "بروزرسانی موفق", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                        $"بروزرسانی نصب نشد و برنامه با نسخه‌ی قبلی ({lastUpdateResult.OldVersion}) اجرا شد.\n" +
                        "احتمالاً دسترسی نوشتن روی پوشه‌ی برنامه نبود؛ برنامه رو با «Run as administrator» اجرا کن یا نصب‌کننده‌ی جدید رو دستی نصب کن.",
                        "بروزرسانی ناموفق", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // This is awaited before any sign-in, so an accepted update downloads before a
            // session, sync or realtime connection is started.
            await CheckForAppUpdateAsync();

            var savedTokens = App.Tokens.Load();
            if (savedTokens != null)
            {
                OfflineButton.Visibility = Visibility.Visible; // so the user always has the option of staying offline if the server is unreachable
                SetBusy(true);
                StatusText.Foreground = System.Windows.Media.Brushes.LightGray;
                StatusText.Text = "در حال اتصال به سرور...";
                // Clears any access token and seeds the client with only the saved refresh token
                // before asking the server for a new session.
                App.Api.SetTokens(null, savedTokens.RefreshToken);
                if (await App.Api.TryRefreshAsync(savedTokens.RefreshToken))
                {
                    StatusText.Foreground = System.Windows.Media.Brushes.LightGreen;
                    StatusText.Text = "ورود موفق - در حال دریافت اطلاعات...";
                    // A failed first sync does not stop the sign-in; after a two-second pause it
                    // continues with local data, and OpenMainWindow then decides from the stored
                    // account status.
                    if (!await App.Sync.RunFullSyncAsync())
                    {
                        StatusText.Foreground = System.Windows.Media.Brushes.Orange;
                        StatusText.Text = "سینک اولیه ناموفق بود: " + (App.Sync.LastError ?? "خطای نامشخص") + "\nبرنامه با آخرین داده‌ی موجود باز می‌شه.";
                        await System.Threading.Tasks.Task.Delay(2000);
                    }
                    App.Sync.StartPeriodicSync();
                    App.CurrentSiteId = savedTokens.SiteId;
                    App.Realtime.Start(savedTokens.SiteId);
                    // prefer the role from the live refresh response, fall back to the one saved at login
                    ApplyRole(App.Api.LastKnownRole ?? savedTokens.Role);
                    // The saved tokens are rewritten only when the server sent a role that differs
                    // from the saved one. The refresh token and site stay the same. For example,
                    // if the saved role is "cashier" and the server now returns "manager",
                    // "manager" is stored for the next offline sign-in.
                    if (App.Api.LastKnownRole != null && App.Api.LastKnownRole != savedTokens.Role)
                    {
                        App.Tokens.Save(new SavedTokens { RefreshToken = savedTokens.RefreshToken, SiteId = savedTokens.SiteId, Role = App.Api.LastKnownRole });
                    }
                    OpenMainWindow();
                    return;
                }
                // The saved session is dropped only when the server answers, so the refresh token
                // was expired or revoked; with no connection it stays for the offline sign-in.
                if (await App.Api.PingAsync()) App.Tokens.Clear(); // force a fresh login
                // Re-enables the inputs and falls through to the remembered-credentials attempt
                // below.
                SetBusy(false);
            }

            var saved = App.Credentials.Load();
            // The automatic attempt passes silentFallback, so a failure shows the soft "go
            // offline" message rather than the server's error text.
            if (saved != null && saved.RememberMe)
            {
                UsernameBox.Text = saved.Username;
                PasswordBox.Password = saved.Password;
                OfflineButton.Visibility = Visibility.Visible; // شانس همیشگی ورود آفلاین حتی اگه نام کاربری/رمز هم مونده
                await TryLoginAsync(saved.Username, saved.Password, saved.RememberMe, silentFallback: true);
            }
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the username is trimmed; the password is sent exactly as typed, because spaces
            // can be part of it.
            var username = UsernameBox.Text.Trim();
            var password = PasswordBox.Password;
            var remember = RememberMeCheck.IsChecked == true;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                StatusText.Text = "نام کاربری و رمز عبور رو وارد کنید";
                return;
            }

            await TryLoginAsync(username, password, remember, silentFallback: false);
        }

        /// <summary>
        /// Shared by the button and the automatic startup login. On success it stores what the next
        /// launch needs, runs the first sync, starts periodic sync and realtime for the returned
        /// site, applies the role and opens the main window. A failure only updates the status text
        /// and the offline button.
        /// </summary>
        private async System.Threading.Tasks.Task TryLoginAsync(string username, string password, bool remember, bool silentFallback)
        {
            SetBusy(true);
            StatusText.Foreground = System.Windows.Media.Brushes.LightGray;
            StatusText.Text = "در حال اتصال به سرور...";

            var result = await App.Api.LoginAsync(username, password);
            if (result.Success)
            {
                if (remember)
                {
                    App.Credentials.Save(new SavedCredentials { Username = username, Password = password, RememberMe = true });
                }
                else
                {
                    // Unchecking "remember me" also removes credentials that an earlier login
                    // saved.
                    App.Credentials.Clear();
                }
                // Tokens are saved whether or not "remember me" is ticked, so the next launch can
                // try the refresh path and the offline button has a site and a role to use.
                App.Tokens.Save(new SavedTokens { RefreshToken = result.RefreshToken, SiteId = result.SiteId, Role = result.Role });
                StatusText.Foreground = System.Windows.Media.Brushes.LightGreen;
                StatusText.Text = "ورود موفق - در حال دریافت اطلاعات...";

                if (!await App.Sync.RunFullSyncAsync())
                {
                    StatusText.Foreground = System.Windows.Media.Brushes.Orange;
                    StatusText.Text = "سینک اولیه ناموفق بود: " + (App.Sync.LastError ?? "خطای نامشخص") + "\nبرنامه با آخرین داده‌ی موجود باز می‌شه.";
                    await System.Threading.Tasks.Task.Delay(2000); // so the user actually reads the error instead of it flashing past
                }

                App.Sync.StartPeriodicSync();
                App.CurrentSiteId = result.SiteId;
                App.Realtime.Start(result.SiteId);
                ApplyRole(result.Role);
                OpenMainWindow();
                return;
            }
            else if (silentFallback)
            {
                StatusText.Foreground = System.Windows.Media.Brushes.Orange;
                StatusText.Text = "اتصال به سرور برقرار نشد. می‌تونید آفلاین وارد بشید.";
                OfflineButton.Visibility = Visibility.Visible; // silent auto-login failed (e.g. offline) - let the user proceed manually
            }
            else
            {
                StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                StatusText.Text = result.ErrorMessage ?? "ورود ناموفق بود";
                // After a rejected manual login, offline entry is offered only if credentials were
                // saved earlier.
                if (App.Credentials.Load() != null) OfflineButton.Visibility = Visibility.Visible;
            }

            SetBusy(false);
        }

        /// <summary>
        /// Offline entry makes no sign-in call. Without saved tokens, the site and realtime are
        /// left untouched and the role falls back to Cashier. OpenMainWindow still checks the
        /// locally stored account status, so offline entry passes only if an earlier sync stored
        /// "active".
        /// </summary>
        private void OfflineButton_Click(object sender, RoutedEventArgs e)
        {
            var savedTokens = App.Tokens.Load();
            if (savedTokens != null)
            {
                App.CurrentSiteId = savedTokens.SiteId;
                App.Realtime.Start(savedTokens.SiteId);
            }
            ApplyRole(savedTokens?.Role);
            OpenMainWindow();
        }

        private async System.Threading.Tasks.Task CheckForAppUpdateAsync()
        {
            var update = await App.Updates.CheckForUpdateAsync();
            // A null result means there is no newer version; declining the prompt also returns and
            // leaves the login flow untouched.
            if (update == null) return;

            // The release notes are added to the prompt only when they are not blank.
            var answer = MessageBox.Show(
                $"نسخه‌ی جدیدی از برنامه موجوده ({update.Version})" + (string.IsNullOrWhiteSpace(update.Notes) ? "" : $":\n{update.Notes}") + "\n\nالان بروزرسانی بشه؟",
                "بروزرسانی موجود است", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes) return;

            SetBusy(true);
            StatusText.Foreground = System.Windows.Media.Brushes.LightGray;
            StatusText.Text = "در حال دانلود بروزرسانی...";

            try
            {
                // On an exception, the user is warned, the inputs are unlocked and startup
                // continues with the current version. When the call returns normally, the controls
                // stay disabled.
                await App.Updates.DownloadAndApplyUpdateAsync(update.Url, update.Version);
            }
            catch (Exception ex)
            {
                MessageBox.Show("دانلود بروزرسانی ناموفق بود: " + ex.Message + "\nبرنامه با نسخه‌ی فعلی ادامه پیدا می‌کنه.", "خطا در بروزرسانی", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetBusy(false);
            }
        }

        /// <summary>
        /// Gate for every sign-in path: the main window opens only when the locally stored settings
        /// mark the account as usable.
        /// </summary>
        private void OpenMainWindow()
        {
            // ✅ کنترل وضعیت حساب پس از لاگین
            var settings = App.Db.LoadSettings();
            var status = settings.AccountStatus;

            // Only the exact value "active" passes. A blank value means the sync never delivered a
            // status; any other value, including "Active", is treated as a blocked account.
            if (string.IsNullOrWhiteSpace(status) || status != "active")
            {
                var reason = string.IsNullOrWhiteSpace(status)
                    ? "اطلاعات حساب از سرور دریافت نشد (سینک اولیه ناموفق بود). اینترنت رو چک کن و دوباره وارد شو."
                    : "حساب کاربری شما مسدود شده است، لطفا با پشتیبانی آریانا تماس بگیرید.";

                MessageBox.Show(reason, string.IsNullOrWhiteSpace(status) ? "خطا در دریافت اطلاعات" : "حساب مسدود", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Undoes everything the sign-in paths started and removes saved tokens and
                // credentials, so the next launch does not sign in automatically into the same
                // refused state.
                App.Sync.StopPeriodicSync();
                App.Realtime.Stop();
                App.Tokens.Clear();
                App.Credentials.Clear();
                UsernameBox.Text = "";
                PasswordBox.Password = "";
                OfflineButton.Visibility = Visibility.Collapsed;
                SetBusy(false);
                return;
            }

            var main = new MainWindow();
            // The new window becomes the application's main window before this one closes.
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
    }
}

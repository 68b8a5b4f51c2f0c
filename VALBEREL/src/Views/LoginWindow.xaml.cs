/*
 * Drives a modal sign-in dialog in which the user can log in by email, register, request a
 * password reset, sign in through a Telegram bot, or skip. Tab and panel methods toggle which
 * section is visible, and the async handlers call the shared AuthService, then either close the
 * dialog or show an error. Telegram sign-in opens the bot link and starts a one-second poll. The
 * poll and HandleAuthToken both end in CompleteLogin. The caller reads LoginSuccess and
 * SkippedLogin after the dialog returns true to tell a real login from a skip.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VALBEREL.Services;

namespace VALBEREL.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Set only by SkipLogin_Click. A skip also returns DialogResult true, so callers must
        /// check this flag to tell it apart from a successful login.
        /// </summary>
        public bool SkippedLogin { get; private set; }
        public bool LoginSuccess { get; private set; }
        /// <summary>
        /// Non-null only while a Telegram poll is running. StopPolling cancels it and clears it,
        /// and StartPolling replaces it.
        /// </summary>
        private CancellationTokenSource? _pollCts;
        /// <summary>
        /// Stored by ShowCheckEmailPanel so the resend button knows which address to use. It stays
        /// empty until that panel has been shown once.
        /// </summary>
        private string _pendingVerificationEmail = "";

        public LoginWindow()
        {
            InitializeComponent();
            // Makes the login form, its underline and the cleared error the starting state before
            // the window is shown.
            ShowLoginTab();
        }

        #region UI Handlers

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        /// <summary>
        /// Cancels any running Telegram poll first, so the loop cannot call CompleteLogin on a
        /// window that has already closed.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) { StopPolling(); DialogResult = false; Close(); }

        private void TabLogin_Click(object sender, RoutedEventArgs e) => ShowLoginTab();
        private void TabRegister_Click(object sender, RoutedEventArgs e) => ShowRegisterTab();

        private void LoginField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Marks the key as handled so it does not route further, then reuses the click
            // handler. That handler ignores its sender and args, so a fresh RoutedEventArgs is
            // enough.
            if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; LoginButton_Click(sender, new RoutedEventArgs()); }
        }

        private void RegisterField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; RegisterButton_Click(sender, new RoutedEventArgs()); }
        }

        private void ForgotField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; SendResetLink_Click(sender, new RoutedEventArgs()); }
        }

        #endregion

        #region Tab switching

        /// <summary>
        /// Besides switching tabs, this restores the login/register area and hides the check-email
        /// and forgot-password panels, which is how BackToLogin_Click leaves those panels.
        /// </summary>
        private void ShowLoginTab()
        {
            LoginForm.Visibility = Visibility.Visible;
            RegisterForm.Visibility = Visibility.Collapsed;
            TabLoginUnderline.Background = (Brush)FindResource("AccentPrimaryBrush");
            TabRegisterUnderline.Background = Brushes.Transparent;
            LoginRegisterArea.Visibility = Visibility.Visible;
            CheckEmailPanel.Visibility = Visibility.Collapsed;
            ForgotPasswordPanel.Visibility = Visibility.Collapsed;
            HideError();
        }

        private void ShowRegisterTab()
        {
            LoginForm.Visibility = Visibility.Collapsed;
            RegisterForm.Visibility = Visibility.Visible;
            TabLoginUnderline.Background = Brushes.Transparent;
            TabRegisterUnderline.Background = (Brush)FindResource("AccentPrimaryBrush");
            LoginRegisterArea.Visibility = Visibility.Visible;
            CheckEmailPanel.Visibility = Visibility.Collapsed;
            ForgotPasswordPanel.Visibility = Visibility.Collapsed;
            HideError();
        }

        /// <summary>
        /// The address comes from either the registration form or the login error. The earlier
        /// resend status is hidden so a result from a previous address does not linger.
        /// </summary>
        private void ShowCheckEmailPanel(string email)
        {
            LoginRegisterArea.Visibility = Visibility.Collapsed;
            ForgotPasswordPanel.Visibility = Visibility.Collapsed;
            CheckEmailPanel.Visibility = Visibility.Visible;
            CheckEmailAddress.Text = $"Мы отправили ссылку для подтверждения на {email}";
            _pendingVerificationEmail = email;
            ResendStatus.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Resets the panel to its input state on every open, so a success message from a previous
        /// request is not shown again.
        /// </summary>
        private void ShowForgotPasswordPanel()
        {
            LoginRegisterArea.Visibility = Visibility.Collapsed;
            CheckEmailPanel.Visibility = Visibility.Collapsed;
            ForgotPasswordPanel.Visibility = Visibility.Visible;
            ForgotInputArea.Visibility = Visibility.Visible;
            ForgotSuccessArea.Visibility = Visibility.Collapsed;
            ForgotErrorMessage.Visibility = Visibility.Collapsed;
        }

        private void BackToLogin_Click(object sender, RoutedEventArgs e) => ShowLoginTab();

        #endregion

        #region Email/Password Login

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var email = LoginEmail.Text.Trim();
            var password = LoginPassword.Password;

            // The password is not trimmed, so one made only of spaces passes this check and is
            // sent as is.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ShowError("Введите email и пароль");
                return;
            }

            // Locks the forms and tab buttons for the length of the await, so the request cannot
            // be sent twice. Nothing re-enables them if LoginAsync throws.
            SetLoading(true);
            var (success, error) = await AuthService.Instance.LoginAsync(email, password);
            SetLoading(false);

            if (success)
            {
                LoginSuccess = true;
                DialogResult = true;
                Close();
            }
            else if (error != null && error.StartsWith("EMAIL_NOT_VERIFIED:"))
            {
                var emailFromError = error.Substring("EMAIL_NOT_VERIFIED:".Length);
                ShowCheckEmailPanel(emailFromError);
            }
            else
            {
                ShowError(error ?? "Ошибка входа");
            }
        }

        #endregion

        #region Registration

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            var name = RegisterName.Text.Trim();
            string email = RegisterEmail.Text.Trim();
            var password = RegisterPassword.Password;

            // Only email and password are required. The name may be empty and is passed on
            // trimmed.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ShowError("Введите email и пароль");
                return;
            }

            SetLoading(true);
            var (success, error) = await AuthService.Instance.RegisterAsync(email, password, name, null);
            SetLoading(false);

            if (success)
            {
                ShowCheckEmailPanel(email);
            }
            else
            {
                ShowError(error ?? "Ошибка регистрации");
            }
        }

        private async void ResendVerification_Click(object sender, RoutedEventArgs e)
        {
            // Guards against being clicked before any address was recorded.
            if (string.IsNullOrEmpty(_pendingVerificationEmail)) return;
            var (success, error) = await AuthService.Instance.ResendVerificationAsync(_pendingVerificationEmail);
            ResendStatus.Text = success ? "Письмо отправлено повторно" : (error ?? "Ошибка");
            // Uses a resource reference rather than a fixed brush, so the colour follows theme
            // changes. The muted brush is for success and the primary brush for errors.
            ResendStatus.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, success ? "TextMutedBrush" : "TextPrimaryBrush");
            ResendStatus.Visibility = Visibility.Visible;
        }

        #endregion

        #region Password Reset

        private void ForgotPassword_Click(object sender, MouseButtonEventArgs e) => ShowForgotPasswordPanel();

        private async void SendResetLink_Click(object sender, RoutedEventArgs e)
        {
            var email = ForgotEmail.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                ForgotErrorMessage.Text = "Введите email";
                ForgotErrorMessage.Visibility = Visibility.Visible;
                return;
            }

            // No loading state is set here, so the send button stays active while the request is
            // in flight.
            var (success, error) = await AuthService.Instance.RequestPasswordResetAsync(email);
            if (success)
            {
                ForgotInputArea.Visibility = Visibility.Collapsed;
                ForgotSuccessArea.Visibility = Visibility.Visible;
                ForgotErrorMessage.Visibility = Visibility.Collapsed;
            }
            else
            {
                ForgotErrorMessage.Text = error ?? "Ошибка";
                ForgotErrorMessage.Visibility = Visibility.Visible;
            }
        }

        #endregion

        #region Telegram Login

        private void TelegramLogin_Click(object sender, RoutedEventArgs e)
        {
            var tgUrl = "tg://resolve?domain=example_login_bot&start=valberel";

            // A tg: link works only if a Telegram client has registered the scheme. TryOpenUri
            // returns false when that launch throws, and the web link is then tried.
            if (!TryOpenUri(tgUrl))
            {
                TryOpenUri("https://telegram.me/example_login_bot?start=valberel");
            }

            // Polling starts even if neither link could be opened, because the sign-in may also
            // finish from another launch of the program.
            StartPolling();
        }

        private static bool TryOpenUri(string uri)
        {
            try
            {
                // UseShellExecute must be true for the OS to hand a URI, rather than an executable
                // path, to its registered handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = uri,
                    UseShellExecute = true
                });
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void StartPolling()
        {
            // Cancels any earlier loop, so repeated Telegram clicks never leave two polls running.
            StopPolling();

            WaitingState.Visibility = Visibility.Visible;

            _pollCts = new CancellationTokenSource();
            _ = PollForAuth(_pollCts.Token);
        }

        private void StopPolling()
        {
            // Cancelling only sets the token. The loop notices it after its current one-second
            // delay ends.
            _pollCts?.Cancel();
            _pollCts = null;
            if (WaitingState != null)
                WaitingState.Visibility = Visibility.Collapsed;
        }

        // Ссылка бота запускает программу ещё раз с --auth-token: тот запуск входит, записывает auth.json и
        // завершается (App), а это окно раз в секунду перечитывает вход.
        private async Task PollForAuth(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay does not take the token, which is why cancellation is checked again
                // right after it.
                await Task.Delay(1000);
                if (ct.IsCancellationRequested) return;
                // IsAuthenticated is read only when Reload returns true.
                if (AuthService.Instance.Reload() && AuthService.Instance.IsAuthenticated)
                {
                    CompleteLogin();
                    return;
                }
            }
        }

        /// <summary>
        /// Callable from outside the UI thread. Every UI change goes through Dispatcher.Invoke, and
        /// the bool tells the caller whether the token was accepted.
        /// </summary>
        public async Task<bool> HandleAuthToken(string token)
        {
            var (success, error) = await AuthService.Instance.TelegramTokenAuthAsync(token);
            if (success)
            {
                // CompleteLogin stops the poll, so the poll and this path do not both finish the
                // login.
                Dispatcher.Invoke(CompleteLogin);
                return true;
            }

            Dispatcher.Invoke(() =>
            {
                StopPolling();
                ShowError(error ?? "Ошибка авторизации через Telegram");
            });
            return false;
        }

        private void CompleteLogin()
        {
            StopPolling();
            LoginSuccess = true;
            // Setting DialogResult throws when the window was not opened with ShowDialog. In that
            // case the window is closed directly instead.
            try { DialogResult = true; } catch { Close(); }
        }

        #endregion

        private void SkipLogin_Click(object sender, RoutedEventArgs e)
        {
            StopPolling();
            // DialogResult is true for a skip as well, so SkippedLogin is the only signal that no
            // login took place.
            SkippedLogin = true;
            DialogResult = true;
            Close();
        }

        private void ShowError(string msg)
        {
            ErrorMessage.Text = msg;
            ErrorMessage.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorMessage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only the two forms and the tab buttons are locked. The Telegram, skip and close controls
        /// stay usable during a request.
        /// </summary>
        private void SetLoading(bool loading)
        {
            LoginForm.IsEnabled = !loading;
            RegisterForm.IsEnabled = !loading;
            TabLoginBtn.IsEnabled = !loading;
            TabRegisterBtn.IsEnabled = !loading;
        }
    }
}

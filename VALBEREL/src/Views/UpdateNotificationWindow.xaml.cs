/*
 * Shows a small update popup in the bottom-right corner of the work area that mirrors an
 * UpdateService's state and drives it. The constructor subscribes to the service's state and
 * progress events, and UpdateUI sets the title, buttons and panels for the current state. The
 * action button's behaviour follows the same stored state, so what it does matches what is
 * displayed. OnClosed removes the subscriptions, and the optional skip callback is only invoked
 * from the Later button.
 */
using System;
using System.Windows;
using System.Windows.Media;
using VALBEREL.Models;
using VALBEREL.Services;

namespace VALBEREL.Views
{
    public partial class UpdateNotificationWindow : Window
    {
        private readonly UpdateService _updateService;
        /// <summary>
        /// Called with false when the user dismisses an available update with Later. When it is
        /// null, nothing is reported.
        /// </summary>
        private readonly Action<bool>? _onSkipVersion;
        /// <summary>
        /// The state that was last displayed. ActionButton_Click and LaterButton_Click branch on
        /// it, so it must match what UpdateUI shows.
        /// </summary>
        private UpdateState _currentState;

        public UpdateNotificationWindow(UpdateService updateService, Action<bool>? onSkipVersion = null)
        {
            InitializeComponent();

            _updateService = updateService;
            _onSkipVersion = onSkipVersion;

            _updateService.DownloadProgressChanged += OnDownloadProgressChanged;
            _updateService.StateChanged += OnStateChanged;

            // Runs after InitializeComponent so that the Width and Height set in the markup are
            // available for placement.
            PositionWindow();
            UpdateUI();
        }

        private void PositionWindow()
        {
            var workArea = SystemParameters.WorkArea;
            // Places the window 20 units in from the right and bottom edges of the work area.
            Left = workArea.Right - Width - 20;
            Top = workArea.Bottom - Height - 20;
        }

        private void UpdateUI()
        {
            // Reads the state directly from the service each time instead of relying on a cached
            // value.
            _currentState = _updateService.State;

            // The up-to-date case needs no update info. It hides everything except the title,
            // version and close button, and resets MinHeight so the window can shrink to fit.
            if (_currentState == UpdateState.UpToDate)
            {
                VersionText.Text = $"v{_updateService.CurrentVersion}";
                TitleText.Text = GetLocalizedString("Update_UpToDate", "У вас последняя версия");
                ActionButton.Content = GetLocalizedString("Common_Close", "Закрыть");
                ActionButton.IsEnabled = true;
                LaterButton.Visibility = Visibility.Collapsed;
                ReleaseNotesScroll.Visibility = Visibility.Collapsed;
                ProgressPanel.Visibility = Visibility.Collapsed;
                StatusText.Visibility = Visibility.Collapsed;
                ContentArea.Visibility = Visibility.Collapsed;
                MinHeight = 0;
                return;
            }

            var updateInfo = _updateService.AvailableUpdate;
            // With no update info there is nothing to show, so the controls keep whatever they
            // displayed before.
            if (updateInfo == null) return;

            VersionText.Text = $"v{updateInfo.Version} ({updateInfo.FormattedFileSize})";

            if (!string.IsNullOrEmpty(updateInfo.ReleaseNotes))
            {
                ReleaseNotesText.Text = updateInfo.ReleaseNotes;
                ReleaseNotesText.Visibility = Visibility.Visible;
            }
            else
            {
                ReleaseNotesText.Visibility = Visibility.Collapsed;
            }

            // Each case sets the visibility of every panel, because the window can move through
            // several states and would otherwise keep visibility left over from an earlier one.
            switch (_currentState)
            {
                case UpdateState.Available:
                    TitleText.Text = GetLocalizedString("Update_Available", "Доступно обновление");
                    ActionButton.Content = GetLocalizedString("Update_Download", "Обновить");
                    ActionButton.IsEnabled = true;
                    LaterButton.Visibility = Visibility.Visible;
                    ReleaseNotesScroll.Visibility = Visibility.Visible;
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    StatusText.Visibility = Visibility.Collapsed;
                    break;

                case UpdateState.Downloading:
                    TitleText.Text = GetLocalizedString("Update_Downloading", "Скачивание...");
                    ActionButton.Content = GetLocalizedString("Update_Cancel", "Отмена");
                    ActionButton.IsEnabled = true;
                    LaterButton.Visibility = Visibility.Collapsed;
                    ReleaseNotesScroll.Visibility = Visibility.Collapsed;
                    ProgressPanel.Visibility = Visibility.Visible;
                    StatusText.Visibility = Visibility.Collapsed;
                    break;

                case UpdateState.ReadyToInstall:
                    TitleText.Text = GetLocalizedString("Update_Ready", "Готово к установке");
                    ActionButton.Content = GetLocalizedString("Update_Restart", "Перезапустить");
                    ActionButton.IsEnabled = true;
                    LaterButton.Visibility = Visibility.Visible;
                    ReleaseNotesScroll.Visibility = Visibility.Collapsed;
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    StatusText.Text = GetLocalizedString("Update_RestartHint", "Приложение будет перезапущено для установки обновления");
                    StatusText.Foreground = FindResource("SuccessBrush") as System.Windows.Media.Brush;
                    StatusText.Visibility = Visibility.Visible;
                    break;

                case UpdateState.Error:
                    TitleText.Text = GetLocalizedString("Update_Error", "Ошибка обновления");
                    ActionButton.Content = GetLocalizedString("Update_Retry", "Повторить");
                    ActionButton.IsEnabled = true;
                    LaterButton.Visibility = Visibility.Visible;
                    ReleaseNotesScroll.Visibility = Visibility.Visible;
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    // Shows the service's error message, or a fixed fallback text when LastError
                    // is null.
                    StatusText.Text = _updateService.LastError ?? "Неизвестная ошибка";
                    StatusText.Foreground = FindResource("ErrorBrush") as System.Windows.Media.Brush;
                    StatusText.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void OnStateChanged(object? sender, UpdateState state)
        {
            // Service events may be raised from a worker thread during a download. Invoke runs the
            // update on the window's UI thread, which WPF controls require.
            Dispatcher.Invoke(() =>
            {
                _currentState = state;
                UpdateUI();
            });
        }

        private void OnDownloadProgressChanged(object? sender, int progress)
        {
            Dispatcher.Invoke(() =>
            {
                DownloadProgress.Value = progress;
                ProgressText.Text = $"{progress}%";
            });
        }

        /// <summary>
        /// Available and Error both start a download, so Error acts as a retry. While the download
        /// is awaited, the service's state changes reach the window through OnStateChanged.
        /// </summary>
        private async void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            switch (_currentState)
            {
                case UpdateState.UpToDate:
                    Close();
                    break;

                case UpdateState.Available:
                case UpdateState.Error:
                    await _updateService.DownloadUpdateAsync();
                    break;

                case UpdateState.Downloading:
                    _updateService.CancelDownload();
                    break;

                case UpdateState.ReadyToInstall:
                    _updateService.ApplyUpdate();
                    break;
            }
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            // Only an available, not-yet-started update reports the dismissal. In every other
            // state, Later simply closes the window.
            if (_currentState == UpdateState.Available)
            {
                _onSkipVersion?.Invoke(false);
            }
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribing keeps the service from calling into a closed window and from holding a
            // reference to it.
            _updateService.DownloadProgressChanged -= OnDownloadProgressChanged;
            _updateService.StateChanged -= OnStateChanged;

            base.OnClosed(e);
        }

        /// <summary>
        /// Looks the key up in the application's resources. A missing application, a non-string
        /// resource or any exception all return the fallback.
        /// </summary>
        private static string GetLocalizedString(string key, string defaultValue)
        {
            try
            {
                if (Application.Current != null)
                {
                    var resource = Application.Current.TryFindResource(key) as string;
                    if (resource != null)
                        return resource;
                }
            }
            catch { }
            return defaultValue;
        }

        private void MainBorder_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateClip();
        }

        private void MainBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateClip();
        }

        /// <summary>
        /// Clips the content to 12-unit rounded corners. It is recomputed on Loaded and SizeChanged
        /// because the actual size is zero before layout and changes whenever the content resizes.
        /// </summary>
        private void UpdateClip()
        {
            MainBorder.Clip = new System.Windows.Media.RectangleGeometry
            {
                Rect = new Rect(0, 0, MainBorder.ActualWidth, MainBorder.ActualHeight),
                RadiusX = 12,
                RadiusY = 12
            };
        }
    }
}

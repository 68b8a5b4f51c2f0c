using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using VALBEREL.Models;
using VALBEREL.Services;
using VALBEREL.Views;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace VALBEREL
{
    /// <summary>
    /// Запуск программы: настройки, тема и язык, синхронизация, диктовка, главное окно, значок в трее, обновления.
    /// Закрытие главного окна его только прячет; программа завершается пунктом «Выход» меню трея.
    /// </summary>
    public partial class App : Application
    {
        private const string SupportUrl = "https://app.example/support";
        private const int TrayListSize = 10;

        private SettingsService _settingsService = null!;
        private TextExpansionService _textExpansionService = null!;
        private SoundService _soundService = null!;
        private DictationController? _dictation;
        private UpdateService? _updateService;
        private Views.MainWindow _mainWindow = null!;
        private TrayMenuWindow _trayMenu = null!;
        private ClipboardPopupWindow _clipboardPopup = null!;
        private ClipboardHistoryWindow? _clipboardHistoryWindow;
        private UpdateNotificationWindow? _updateWindow;
        private Forms.NotifyIcon? _trayIcon;
        private bool _wasAuthenticated;
        private Mutex? _singleInstance;

        public ClipboardHistoryService ClipboardHistory { get; private set; } = null!;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Вход через Telegram-бота: одноразовый токен приходит в командной строке
            string? authToken = null;
            var tokenIndex = Array.IndexOf(e.Args, "--auth-token");
            if (tokenIndex >= 0 && tokenIndex + 1 < e.Args.Length)
                authToken = e.Args[tokenIndex + 1];

            // Программа уже запущена (ссылка бота запускает её ещё раз): войти по токену и выйти,
            // окно входа первой программы увидит вход в auth.json
            _singleInstance = new Mutex(true, "VALBEREL_SingleInstance", out var firstInstance);
            if (!firstInstance)
            {
                if (authToken != null)
                    await AuthService.Instance.TelegramTokenAuthAsync(authToken);
                Shutdown();
                return;
            }

            _settingsService = new SettingsService();
            var settings = _settingsService.LoadSettings();
            ErrorReportService.SetEnabled(settings.SendErrorReports);
            ApplyTheme(settings);

            // Первый запуск: язык интерфейса ещё не выбран
            if (settings.InterfaceLanguage == null)
            {
                var dialog = new LanguageDialog();
                dialog.SetCurrentLanguages("ru", settings.RecognitionLanguage);
                if (dialog.ShowDialog() == true)
                {
                    settings.InterfaceLanguage = dialog.SelectedInterfaceLanguage;
                    settings.RecognitionLanguage = ToEnglishLanguageName(dialog.SelectedRecognitionLanguage);
                    _settingsService.SaveSettings(settings);
                }
            }
            LocalizationService.Instance.SetLanguageByCode(settings.InterfaceLanguage ?? "ru");

            SyncService.Instance.Initialize(_settingsService);
            _textExpansionService = new TextExpansionService(_settingsService);
            SyncService.Instance.SetTextExpansionService(_textExpansionService);
            _textExpansionService.Start();
            // До создания MainWindow: язык меняется раньше, чем окно перечитает настройки
            SyncService.Instance.SettingsPulled += OnSettingsPulled;

            ClipboardHistory = new ClipboardHistoryService();
            _soundService = new SoundService
            {
                Enabled = settings.PlaySoundOnStart || settings.PlaySoundOnStop,
                Volume = settings.SoundVolume
            };
            var transcriptionService = new TranscriptionService(_settingsService, AuthService.Instance);
            transcriptionService.WarmUpConnection();
            _dictation = new DictationController(_settingsService, transcriptionService, ClipboardHistory, _soundService);
            _dictation.LoginRequired += () => Dispatcher.InvokeAsync(() => _mainWindow.ShowLoginWindow());
            _dictation.TranscriptReady += text => Dispatcher.InvokeAsync(() => _trayMenu.SetLastTranscript(text));
            _dictation.Start();

            _mainWindow = new Views.MainWindow(_settingsService);
            _mainWindow.RetryRequested += Retry;
            _mainWindow.Show();

            CreateTray();

            AuthService.Instance.AuthStateChanged += OnAuthStateChanged;
            _wasAuthenticated = AuthService.Instance.IsAuthenticated;
            if (_wasAuthenticated)
                _ = Task.Run(() => SyncService.Instance.PullAllAsync());

            _updateService = new UpdateService();
            _updateService.UpdateAvailable += (_, _) => Dispatcher.InvokeAsync(ShowUpdateWindow);
            _ = _updateService.CheckForUpdatesAsync();

            if (authToken != null)
            {
                var login = new LoginWindow { Owner = _mainWindow };
                login.Loaded += async (_, _) => await login.HandleAuthToken(authToken);
                login.ShowDialog();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
            _dictation?.Dispose();
            _textExpansionService?.Stop();
            _updateService?.Dispose();
            base.OnExit(e);
        }

        // ==================== ДЛЯ ОКОН ====================

        public static void ReapplyHotkeys() => (Current as App)?._dictation?.ReapplyHotkeys();
        public static void ApplySelectedMicrophone() => (Current as App)?._dictation?.ApplySelectedMicrophone();
        public static void UpdateDuckingMode(DuckingMode mode, int level) => (Current as App)?._dictation?.UpdateDuckingMode(mode, level);

        public SoundService GetSoundService() => _soundService;
        public TextExpansionService GetTextExpansionService() => _textExpansionService;
        public void RefreshOverlayIdle() => _dictation?.RefreshOverlayIdle();
        public void OpenTextProcessor(string text) => _dictation?.OpenTextProcessor(text);
        public void OpenBuiltinStyleEditor(string styleName, string displayName) => _dictation?.OpenBuiltinStyleEditor(styleName, displayName);
        public void OpenNewCustomStyleEditor() => _dictation?.OpenNewCustomStyleEditor();

        private void Retry(string queueItemId) => _ = _dictation?.RetryAsync(queueItemId);

        // ==================== ВХОД И СИНХРОНИЗАЦИЯ ====================

        private void OnAuthStateChanged() => Dispatcher.InvokeAsync(async () =>
        {
            // Событие приходит и при обновлении токена или счётчика слов — важны только вход и выход
            var signedIn = AuthService.Instance.IsAuthenticated;
            if (signedIn == _wasAuthenticated) return;
            _wasAuthenticated = signedIn;
            if (signedIn)
                _ = Task.Run(() => SyncService.Instance.PullAllAsync());
            await _mainWindow.RefreshFilesFeatureVisibilityAsync();
        });

        // Настройки с сервера уже сохранены: применяем то, что держат тема, язык и живые службы
        private void OnSettingsPulled() => Dispatcher.Invoke(() =>
        {
            var settings = _settingsService.LoadSettings();
            ApplyTheme(settings);
            if (settings.InterfaceLanguage != null)
                LocalizationService.Instance.SetLanguageByCode(settings.InterfaceLanguage);
            ReapplyHotkeys();
            ApplySelectedMicrophone();
            UpdateDuckingMode(settings.AudioDuckingMode, settings.DuckingLevel);
            _soundService.Enabled = settings.PlaySoundOnStart || settings.PlaySoundOnStop;
            _soundService.Volume = settings.SoundVolume;
            RefreshOverlayIdle();
            _textExpansionService.Start();
        });

        private static void ApplyTheme(Settings settings)
        {
            var theme = Enum.TryParse<AppTheme>(settings.Theme, out var t) ? t : AppTheme.Dark;
            if (theme != ThemeService.Instance.CurrentTheme)
                ThemeService.Instance.ApplyTheme(theme);
        }

        // Окно выбора языка отдаёт родное название («Русский»), настройки хранят английское («Russian»)
        private static string ToEnglishLanguageName(string nativeName) =>
            BuiltinTonePromptDefaults.InterfaceLanguageNames.Values
                .FirstOrDefault(english => Views.MainWindow.MigrateRecognitionLanguage(english) == nativeName) ?? "Russian";

        // ==================== ОКНА ====================

        private void ShowMainWindow()
        {
            _mainWindow.Show();
            if (_mainWindow.WindowState == WindowState.Minimized)
                _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        }

        private void ShowUpdateWindow()
        {
            if (_updateWindow == null)
            {
                _updateWindow = new UpdateNotificationWindow(_updateService!);
                _updateWindow.Closed += (_, _) => _updateWindow = null;
                _updateWindow.Show();
            }
            _updateWindow.Activate();
        }

        private void ShowClipboardHistoryWindow()
        {
            if (_clipboardHistoryWindow == null)
            {
                _clipboardHistoryWindow = new ClipboardHistoryWindow(ClipboardHistory);
                _clipboardHistoryWindow.Closed += (_, _) => _clipboardHistoryWindow = null;
                _clipboardHistoryWindow.Show();
            }
            _clipboardHistoryWindow.Activate();
        }

        // ==================== ТРЕЙ ====================

        private void CreateTray()
        {
            _trayMenu = new TrayMenuWindow();
            _trayMenu.OnHomeClicked += ShowMainWindow;
            _trayMenu.OnCheckUpdatesClicked += async () =>
            {
                await _updateService!.CheckForUpdatesAsync();
                ShowUpdateWindow();
            };
            _trayMenu.OnPasteLastClicked += () => _dictation?.PasteLast();
            _trayMenu.OnClipboardHistoryClicked += ShowClipboardHistoryWindow;
            _trayMenu.OnTranscriptionHistoryClicked += () => { _mainWindow.ShowHistorySection(); ShowMainWindow(); };
            _trayMenu.OnSettingsClicked += () => { _mainWindow.OpenSettings(); ShowMainWindow(); };
            _trayMenu.OnSupportClicked += () => Process.Start(new ProcessStartInfo(SupportUrl) { UseShellExecute = true });
            _trayMenu.OnExitClicked += () => Shutdown();
            _trayMenu.OnMicrophoneSelected += mic =>
            {
                ChangeSettings(s => s.SelectedMicrophone = mic);
                ApplySelectedMicrophone();
            };
            _trayMenu.OnLanguageSelected += language => ChangeSettings(s => s.RecognitionLanguage = language);
            _trayMenu.OnDuckingModeSelected += mode =>
            {
                var settings = ChangeSettings(s => s.AudioDuckingMode = mode);
                UpdateDuckingMode(mode, settings.DuckingLevel);
            };
            _trayMenu.OnToneStyleSelected += tone => ChangeSettings(s => s.ToneStyle = tone);
            _trayMenu.OnAutoSwitchLayoutChanged += enabled => ChangeSettings(s => s.AutoSwitchLayoutAfterTranscription = enabled);

            _clipboardPopup = new ClipboardPopupWindow(ClipboardHistory);
            _clipboardPopup.RetryRequested += Retry;

            _trayIcon = new Forms.NotifyIcon { Icon = DrawTrayIcon(), Text = "VALBEREL", Visible = true };
            _trayIcon.MouseClick += (_, e) =>
            {
                var position = Forms.Cursor.Position;
                if (e.Button == Forms.MouseButtons.Left)
                {
                    _clipboardPopup.ShowAtPosition(position.X, position.Y);
                }
                else if (e.Button == Forms.MouseButtons.Right)
                {
                    FillTrayMenu();
                    _trayMenu.ShowAtPosition(position.X, position.Y);
                }
            };
        }

        // Выбор в меню трея: сохранить и отправить на сервер
        private Settings ChangeSettings(Action<Settings> change)
        {
            var settings = _settingsService.LoadSettings();
            change(settings);
            _settingsService.SaveSettings(settings);
            _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
            return settings;
        }

        private void FillTrayMenu()
        {
            var settings = _settingsService.LoadSettings();
            _trayMenu.SetLastTranscript(_dictation?.LastTranscript ?? "");
            _trayMenu.SetPasteLastHotkey(settings.PasteLastKey == Key.None
                ? "" : Views.MainWindow.FormatHotkey(settings.PasteLastKey, settings.PasteLastModifiers));
            using (var recorder = new AudioRecorderService())
                _trayMenu.SetMicrophones(recorder.GetAvailableMicrophones(), settings.SelectedMicrophone);
            _trayMenu.SetCurrentLanguage(settings.RecognitionLanguage);
            _trayMenu.SetDuckingMode(settings.AudioDuckingMode);
            _trayMenu.SetToneStyle(settings.ToneStyle);
            _trayMenu.SetAutoSwitchLayout(settings.AutoSwitchLayoutAfterTranscription);
            _trayMenu.SetRecentTranscriptions(_settingsService.LoadHistory()
                .Where(h => h.Text.Length > 0).Take(TrayListSize).Select(h => TrayEntry(h.Text)).ToList());
            _trayMenu.SetClipboardHistory(ClipboardHistory.History
                .Where(c => c.Source == ClipboardSource.Clipboard).Take(TrayListSize).Select(c => TrayEntry(c.Text)).ToList());
        }

        private static (string Full, string Display) TrayEntry(string text)
        {
            var line = text.ReplaceLineEndings(" ").Trim();
            return (text, line.Length > 40 ? line[..40] + "..." : line);
        }

        // Значок трея рисуется в коде: буква V на фирменном фиолетовом круге
        private static Drawing.Icon DrawTrayIcon()
        {
            using var bitmap = new Drawing.Bitmap(32, 32);
            using (var graphics = Drawing.Graphics.FromImage(bitmap))
            using (var brush = new Drawing.SolidBrush(Drawing.Color.FromArgb(0x7C, 0x3A, 0xED)))
            using (var font = new Drawing.Font("Segoe UI", 18, Drawing.FontStyle.Bold, Drawing.GraphicsUnit.Pixel))
            using (var format = new Drawing.StringFormat { Alignment = Drawing.StringAlignment.Center, LineAlignment = Drawing.StringAlignment.Center })
            {
                graphics.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.FillEllipse(brush, 0, 0, 31, 31);
                graphics.DrawString("V", font, Drawing.Brushes.White, new Drawing.RectangleF(0, 1, 32, 32), format);
            }
            return Drawing.Icon.FromHandle(bitmap.GetHicon());
        }
    }
}

/*
 * Builds and places a tray popup menu, fills its labels from values pushed in through the Set
 * methods, and reports the user's choices back through events. ShowAtPosition asks the shell which
 * screen edge holds the taskbar and places the window beside it, converting device pixels to DIP.
 * Hovering certain buttons creates a TraySubmenuWindow, which one of the Build methods fills and
 * which is placed to the right of that button. Leaving the menu, deactivating it or hovering a
 * regular item closes the submenu. Most hide paths record _lastHideTime, and ShowAtPosition
 * ignores calls made within 300 ms of it, while command clicks hide the menu before raising their
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VALBEREL.Views
{
    public partial class TrayMenuWindow : Window
    {
        // AppBar API for taskbar detection
        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Message and edge values of the shell AppBar API; uEdge from the reply is compared
        /// against the ABE values.
        /// </summary>
        private const uint ABM_GETTASKBARPOS = 0x00000005;
        private const uint ABE_LEFT = 0;
        private const uint ABE_TOP = 1;
        private const uint ABE_RIGHT = 2;
        private const uint ABE_BOTTOM = 3;

        /// <summary>
        /// Sequential layout makes the struct match the native layout the shell writes into.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public RECT rc;
            public int lParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Unknown stands for any edge value other than the four known ones.
        /// </summary>
        private enum TaskbarPosition
        {
            Left, Top, Right, Bottom, Unknown
        }

        /// <summary>
        /// Sends ABM_GETTASKBARPOS to get the taskbar's edge and rectangle. A zero return counts as
        /// failure and yields Bottom with only Top set. An edge outside 0–3 becomes Unknown, which
        /// ShowAtPosition handles in its default (bottom) branch.
        /// </summary>
        private static (TaskbarPosition position, RECT rect) GetTaskbarInfo()
        {
            // cbSize must hold the marshalled size of the struct so the shell knows which layout
            // it is filling.
            var appBarData = new APPBARDATA
            {
                cbSize = Marshal.SizeOf<APPBARDATA>()
            };

            var result = SHAppBarMessage(ABM_GETTASKBARPOS, ref appBarData);

            if (result == IntPtr.Zero)
            {
                // Taskbar not found, assume bottom by default: its top edge is the bottom of the work area
                return (TaskbarPosition.Bottom, new RECT { Top = System.Windows.Forms.SystemInformation.WorkingArea.Bottom });
            }

            var position = appBarData.uEdge switch
            {
                ABE_LEFT => TaskbarPosition.Left,
                ABE_TOP => TaskbarPosition.Top,
                ABE_RIGHT => TaskbarPosition.Right,
                ABE_BOTTOM => TaskbarPosition.Bottom,
                _ => TaskbarPosition.Unknown
            };

            return (position, appBarData.rc);
        }

        // Events
        public event Action? OnHomeClicked;
        public event Action? OnCheckUpdatesClicked;
        public event Action? OnPasteLastClicked;
        public event Action? OnClipboardHistoryClicked;
        public event Action? OnTranscriptionHistoryClicked;
        public event Action? OnHelpCenterClicked;
        public event Action? OnSupportClicked;
        public event Action? OnFeedbackClicked;
        public event Action? OnSettingsClicked;
        public event Action? OnExitClicked;
        /// <summary>
        /// Selection events carry the chosen value and are raised directly from submenu item
        /// actions, while the plain Action events are raised only after the menu has hidden.
        /// </summary>
        public event Action<string>? OnMicrophoneSelected;
        public event Action<string>? OnLanguageSelected;
        public event Action<Models.DuckingMode>? OnDuckingModeSelected;
        public event Action<Models.ToneStyle>? OnToneStyleSelected;
        public event Action<bool>? OnAutoSwitchLayoutChanged;

        private List<string> _microphones = new();
        private string _currentMic = "";
        private string _currentLanguage = "Russian";
        private Models.DuckingMode _currentDucking = Models.DuckingMode.Partial;
        private Models.ToneStyle _currentTone = Models.ToneStyle.Neutral;
        private bool _autoSwitchLayout = false;
        /// <summary>
        /// Each entry pairs the text to copy (Full) with the shorter label shown in the submenu
        /// (Display).
        /// </summary>
        private List<(string Full, string Display)> _recentTranscriptions = new();
        private List<(string Full, string Display)> _clipboardEntries = new();
        /// <summary>
        /// At most one submenu exists at a time; ShowSubmenuNow replaces it and only CloseSubmenu
        /// sets it back to null.
        /// </summary>
        private TraySubmenuWindow? _activeSubmenu;

        private System.Windows.Threading.DispatcherTimer? _submenuTimer;
        private FrameworkElement? _pendingSubmenuSource;
        private Action? _pendingSubmenuBuilder;
        /// <summary>
        /// True from ShowAtPosition until a deactivation or command click hides the menu;
        /// Window_Deactivated stamps _lastHideTime only while it is true.
        /// </summary>
        private bool _isShowing;
        private DateTime _lastHideTime = DateTime.MinValue;
        /// <summary>
        /// If the menu was hidden at t=0, a ShowAtPosition call at t=250 ms returns without doing
        /// anything, and one at t=300 ms proceeds.
        /// </summary>
        private const int REOPEN_BLOCK_MS = 300;

        public bool IsShowing => _isShowing;

        // Маппинг кодов языков на полные названия
        private static readonly Dictionary<string, string> LanguageNames = new()
        {
            { "Russian", "Русский" },
            { "English", "English" },
            { "German", "Deutsch" },
            { "French", "Français" },
            { "Spanish", "Español" },
            { "Italian", "Italiano" },
            { "Portuguese", "Português" },
            { "Chinese", "中文" },
            { "Japanese", "日本語" },
            { "Korean", "한국어" }
        };

        // Маппинг стилей интонации на названия
        private static readonly Dictionary<Models.ToneStyle, string> ToneNames = new()
        {
            { Models.ToneStyle.None, "Без обработки" },
            { Models.ToneStyle.Neutral, "Нейтральный" },
            { Models.ToneStyle.Readable, "Читаемый" },
            { Models.ToneStyle.Concise, "Кратко" },
            { Models.ToneStyle.Summary, "Сжатый" },
            { Models.ToneStyle.Theses, "Тезисы" },
            { Models.ToneStyle.Formal, "Деловой" }
        };

        // Маппинг режимов приглушения на названия
        private static readonly Dictionary<Models.DuckingMode, string> DuckingNames = new()
        {
            { Models.DuckingMode.None, "Не приглушать" },
            { Models.DuckingMode.Partial, "Приглушить" },
            { Models.DuckingMode.Full, "Полностью заглушить" }
        };

        public TrayMenuWindow()
        {
            InitializeComponent();

            // Устанавливаем версию
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = $"v{version?.Major}.{version?.Minor}.{version?.Build}";

            // Таймер для подменю
            _submenuTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            // Tick stops the timer and runs ShowSubmenuNow for whatever source and builder are
            // pending.
            _submenuTimer.Tick += SubmenuTimer_Tick;
        }

        /// <summary>
        /// Null or empty text disables the paste-last button and shows a placeholder. Longer text
        /// is cut at 40 characters, so a 50-character transcript shows its first 40 characters plus
        /// "...".
        /// </summary>
        public void SetLastTranscript(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                PasteLastBtn.IsEnabled = false;
                LastTranscriptPreview.Text = "Нет транскрипций";
            }
            else
            {
                PasteLastBtn.IsEnabled = true;
                LastTranscriptPreview.Text = text.Length > 40 ? text.Substring(0, 40) + "..." : text;
            }
        }

        public void SetPasteLastHotkey(string hotkey)
        {
            PasteLastHotkeyHint.Text = string.IsNullOrEmpty(hotkey) ? "" : hotkey;
        }

        /// <summary>
        /// The list is kept by reference for BuildMicrophoneSubmenu. The microphone button appears
        /// only when more than one device is listed. An empty current name shows the default label,
        /// and a longer name is cut by TruncateText to 25 characters plus "...".
        /// </summary>
        public void SetMicrophones(List<string> microphones, string currentMic)
        {
            _microphones = microphones;
            _currentMic = currentMic;
            MicrophoneBtn.Visibility = microphones.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            CurrentMicText.Text = string.IsNullOrEmpty(currentMic) || currentMic == ""
                ? "По умолчанию"
                : TruncateText(currentMic, 25);
        }

        public void SetCurrentLanguage(string language)
        {
            _currentLanguage = language;
            // An unknown language code is shown as the raw code instead of a display name; the
            // ducking and tone setters fall back the same way to the enum name.
            CurrentLanguageText.Text = LanguageNames.TryGetValue(language, out var name) ? name : language;
        }

        public void SetDuckingMode(Models.DuckingMode mode)
        {
            _currentDucking = mode;
            CurrentDuckingText.Text = DuckingNames.TryGetValue(mode, out var name) ? name : mode.ToString();
        }

        public void SetToneStyle(Models.ToneStyle style)
        {
            _currentTone = style;
            CurrentToneText.Text = ToneNames.TryGetValue(style, out var name) ? name : style.ToString();
        }

        public void SetAutoSwitchLayout(bool enabled)
        {
            _autoSwitchLayout = enabled;
            // The check mark is the only visible sign of the setting; AutoLayout_Click flips the
            // same field.
            AutoLayoutCheck.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// An empty list collapses the button so its submenu cannot be opened; the count label is
        /// refreshed only for non-empty lists.
        /// </summary>
        public void SetRecentTranscriptions(List<(string Full, string Display)> items)
        {
            _recentTranscriptions = items;
            if (items.Count > 0)
            {
                RecentTranscriptionsBtn.Visibility = Visibility.Visible;
                RecentTranscriptionsCount.Text = $"{items.Count} записей";
            }
            else
            {
                RecentTranscriptionsBtn.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The clipboard button stays visible even with no entries; the count text is then blank,
        /// and BuildClipboardHistorySubmenu shows a placeholder item.
        /// </summary>
        public void SetClipboardHistory(List<(string Full, string Display)> items)
        {
            _clipboardEntries = items;
            ClipboardHistoryCount.Text = items.Count > 0 ? $"{items.Count} записей" : "";
        }

        public void ShowAtPosition(int x, int y)
        {
            if ((DateTime.Now - _lastHideTime).TotalMilliseconds < REOPEN_BLOCK_MS)
                return;

            // Any open submenu is closed first, so it is not left anchored to the menu's previous
            // position.
            CloseSubmenu();

            // Ensure we know our actual size before positioning
            if (ActualHeight == 0)
            {
                // Showing the window once far off screen lets WPF measure it, so ActualHeight is
                // non-zero for the placement maths below and the window does not appear in view
                // first.
                Left = -10000;
                Top = -10000;
                Show();
                UpdateLayout();
            }

            var screenWidth = SystemParameters.PrimaryScreenWidth;
            var screenHeight = SystemParameters.PrimaryScreenHeight;

            var (position, taskbar) = GetTaskbarInfo();
            // Cursor and taskbar come in device pixels, the window is placed in device-independent units
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);

            double newLeft, newTop;

            switch (position)
            {
                // For a right or left taskbar the menu sits 5 DIP from the taskbar's inner edge
                // and is centred vertically on y, then kept at least 10 DIP from the top and
                // bottom of the primary screen.
                case TaskbarPosition.Right:
                    newLeft = taskbar.Left / dpi.DpiScaleX - Width - 5;
                    newTop = Math.Min(y / dpi.DpiScaleY - ActualHeight / 2, screenHeight - ActualHeight - 10);
                    // Max is applied after Min, so when the menu is taller than the screen the top
                    // margin wins.
                    newTop = Math.Max(10, newTop);
                    break;

                case TaskbarPosition.Left:
                    newLeft = taskbar.Right / dpi.DpiScaleX + 5;
                    newTop = Math.Min(y / dpi.DpiScaleY - ActualHeight / 2, screenHeight - ActualHeight - 10);
                    newTop = Math.Max(10, newTop);
                    break;

                case TaskbarPosition.Top:
                    newLeft = Math.Min(x / dpi.DpiScaleX - Width / 2, screenWidth - Width - 10);
                    newLeft = Math.Max(10, newLeft);
                    newTop = taskbar.Bottom / dpi.DpiScaleY + 5;
                    break;

                default: // Bottom
                    // Also covers Unknown. At 150% scaling on a 1920-pixel-wide screen (1280 DIP),
                    // x=1900 gives 1266.7 DIP, and with Width 300 that is 1116.7, capped at
                    // 1280-300-10=970. With taskbar.Top=1020 and ActualHeight 400, newTop is
                    // 680-400-5=275.
                    newLeft = Math.Min(x / dpi.DpiScaleX - Width / 2, screenWidth - Width - 10);
                    newLeft = Math.Max(10, newLeft);
                    newTop = taskbar.Top / dpi.DpiScaleY - ActualHeight - 5;
                    break;
            }

            Left = newLeft;
            Top = newTop;

            _isShowing = true;
            Show();

            // Force window activation to ensure Deactivated event fires properly
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
            {
                SetForegroundWindow(handle);
            }
            Activate();
        }

        /// <summary>
        /// Entering again the button whose submenu is already open does nothing. Any other button
        /// replaces the pending source and builder and builds at once, without waiting for the
        /// timer.
        /// </summary>
        private void ShowSubmenuForButton(FrameworkElement button, Action buildSubmenu)
        {
            if (_pendingSubmenuSource == button && _activeSubmenu != null) return;

            _pendingSubmenuSource = button;
            _pendingSubmenuBuilder = buildSubmenu;
            ShowSubmenuNow();
        }

        private void SubmenuTimer_Tick(object? sender, EventArgs e)
        {
            _submenuTimer?.Stop();
            ShowSubmenuNow();
        }

        private void ShowSubmenuNow()
        {
            if (_pendingSubmenuSource == null || _pendingSubmenuBuilder == null) return;

            // Закрываем старое подменю только после построения нового
            var oldSubmenu = _activeSubmenu;

            // _activeSubmenu must be the new window before the builder runs, because every Build
            // method writes into _activeSubmenu and returns early when it is null.
            _activeSubmenu = new TraySubmenuWindow();
            // Choosing an item in the submenu hides the main menu too.
            _activeSubmenu.OnItemSelected += () => { Hide(); };
            _activeSubmenu.MouseLeave += Submenu_MouseLeave;
            _activeSubmenu.Deactivated += Submenu_Deactivated;

            _pendingSubmenuBuilder();

            oldSubmenu?.Close();

            // Позиционируем подменю рядом с кнопкой
            var buttonScreenPos = _pendingSubmenuSource.PointToScreen(new Point(0, 0));
            var mainMenuScreenPos = this.PointToScreen(new Point(0, 0));
            // PointToScreen даёт физические пиксели, окно подменю ставится в DIP
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);

            // Подменю раскрывается вправо от кнопки, вровень с её верхом
            var leftPos = buttonScreenPos.X / dpi.DpiScaleX + _pendingSubmenuSource.ActualWidth - 4;
            var topPos = buttonScreenPos.Y / dpi.DpiScaleY - 6;

            _activeSubmenu.ShowAt(leftPos, topPos, mainMenuScreenPos.X / dpi.DpiScaleX);
        }

        /// <summary>
        /// Stopping the timer first keeps a pending Tick from reopening a submenu right after it is
        /// closed.
        /// </summary>
        private void CloseSubmenu()
        {
            _submenuTimer?.Stop();
            _activeSubmenu?.Close();
            _activeSubmenu = null;
        }

        /// <summary>
        /// The check is deferred at Input priority so it runs after pending input has been
        /// processed, when IsMouseOver reflects where the pointer went. The submenu stays if the
        /// pointer is over it, over any submenu button, or anywhere else on this window.
        /// </summary>
        private void MenuItem_MouseLeave(object sender, MouseEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_activeSubmenu == null) return;
                if (_activeSubmenu.IsMouseOver) return;
                if (IsMouseOverSubmenuButton()) return;
                if (IsMouseOver) return;

                CloseSubmenu();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Unlike MenuItem_MouseLeave, this does not keep the submenu when the pointer moves onto
        /// this window's regular items. Only the submenu itself or a submenu button keeps it open.
        /// </summary>
        private void Submenu_MouseLeave(object? sender, MouseEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_activeSubmenu == null) return;
                if (_activeSubmenu.IsMouseOver) return;
                if (IsMouseOverSubmenuButton()) return;

                CloseSubmenu();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Moving focus between the menu and its submenu deactivates one window while activating
        /// the other. Everything is hidden only when, once queued input is handled, neither window
        /// is active.
        /// </summary>
        private void Submenu_Deactivated(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsActive && (_activeSubmenu == null || !_activeSubmenu.IsActive))
                {
                    _isShowing = false;
                    _lastHideTime = DateTime.Now;
                    CloseSubmenu();
                    Hide();
                }
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Every button that opens a submenu must be listed here. A button left out would let the
        /// leave handlers close its submenu while the pointer crosses from the button to the
        /// submenu.
        /// </summary>
        private bool IsMouseOverSubmenuButton()
        {
            return MicrophoneBtn.IsMouseOver || LanguageBtn.IsMouseOver ||
                   DuckingBtn.IsMouseOver || ToneBtn.IsMouseOver ||
                   RecentTranscriptionsBtn.IsMouseOver || ClipboardHistoryBtn.IsMouseOver;
        }

        private void BuildMicrophoneSubmenu()
        {
            if (_activeSubmenu == null) return;

            foreach (var mic in _microphones)
            {
                // When no microphone is chosen, the first one in the list is marked as selected.
                // Each item's lambda captures that iteration's mic, so it reports its own name.
                var isSelected = mic == _currentMic ||
                                (string.IsNullOrEmpty(_currentMic) && mic == _microphones.FirstOrDefault());
                _activeSubmenu.AddItem(
                    TruncateText(mic, 30),
                    isSelected,
                    () => OnMicrophoneSelected?.Invoke(mic)
                );
            }
        }

        private void BuildLanguageSubmenu()
        {
            if (_activeSubmenu == null) return;

            // Items show the display name, but the event receives the key, so choosing "Deutsch"
            // raises OnLanguageSelected("German").
            foreach (var lang in LanguageNames)
            {
                var isSelected = lang.Key == _currentLanguage;
                _activeSubmenu.AddItem(
                    lang.Value,
                    isSelected,
                    () => OnLanguageSelected?.Invoke(lang.Key)
                );
            }
        }

        private void BuildDuckingSubmenu()
        {
            if (_activeSubmenu == null) return;

            foreach (var mode in DuckingNames)
            {
                var isSelected = mode.Key == _currentDucking;
                _activeSubmenu.AddItem(
                    mode.Value,
                    isSelected,
                    () => OnDuckingModeSelected?.Invoke(mode.Key)
                );
            }
        }

        private void BuildToneSubmenu()
        {
            if (_activeSubmenu == null) return;

            foreach (var style in ToneNames)
            {
                var isSelected = style.Key == _currentTone;
                _activeSubmenu.AddItem(
                    style.Value,
                    isSelected,
                    () => OnToneStyleSelected?.Invoke(style.Key)
                );
            }
        }

        private void BuildRecentTranscriptionsSubmenu()
        {
            if (_activeSubmenu == null) return;

            // History items are never marked as selected. Clicking one copies the full text, not
            // the shortened label, and fullText is a per-iteration local that each lambda keeps.
            foreach (var entry in _recentTranscriptions)
            {
                var fullText = entry.Full;
                _activeSubmenu.AddItem(
                    entry.Display,
                    false,
                    () => CopyHistoryEntry(fullText)
                );
            }
        }

        private void BuildClipboardHistorySubmenu()
        {
            if (_activeSubmenu == null) return;

            if (_clipboardEntries.Count == 0)
            {
                // The label comes from the "Clipboard_Empty" resource when it resolves to a
                // string, and the placeholder item does nothing when clicked.
                var emptyLabel = (TryFindResource("Clipboard_Empty") as string) ?? "История пуста";
                _activeSubmenu.AddItem(emptyLabel, false, () => { });
                return;
            }

            foreach (var entry in _clipboardEntries)
            {
                var fullText = entry.Full;
                _activeSubmenu.AddItem(
                    entry.Display,
                    false,
                    () => CopyHistoryEntry(fullText)
                );
            }
        }

        /// <summary>
        /// After a successful copy the menu is left as it is. On failure the menu is hidden first,
        /// then an information dialog owned by this window is shown.
        /// </summary>
        private void CopyHistoryEntry(string text)
        {
            if (Services.ClipboardCopyService.TryCopyText(text))
                return;

            CloseAndInvoke(() =>
            {
                CustomDialog.ShowInfo(
                    this,
                    "Не удалось скопировать",
                    "Буфер обмена сейчас недоступен. Попробуйте скопировать ещё раз.",
                    "OK");
            });
        }

        /// <summary>
        /// While a submenu exists, Submenu_Deactivated decides about hiding, so this handler
        /// returns early. Otherwise the menu hides, and the hide time is stamped only if the menu
        /// was showing.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (_activeSubmenu != null) return;
            if (_isShowing)
            {
                _isShowing = false;
                _lastHideTime = DateTime.Now;
            }
            CloseSubmenu();
            Hide();
        }

        /// <summary>
        /// The menu is hidden and the hide time stamped before the action runs, so a ShowAtPosition
        /// call made within 300 ms, including one from inside the action, is ignored. A null action
        /// only hides the menu.
        /// </summary>
        private void CloseAndInvoke(Action? action)
        {
            _isShowing = false;
            _lastHideTime = DateTime.Now;
            CloseSubmenu();
            Hide();
            action?.Invoke();
        }

        // Button handlers
        private void Home_Click(object sender, RoutedEventArgs e) => CloseAndInvoke(OnHomeClicked);
        /// <summary>
        /// Each command button hides the menu, then raises its event if there are subscribers.
        /// </summary>
        private void CheckUpdates_Click(object sender, RoutedEventArgs e) => CloseAndInvoke(OnCheckUpdatesClicked);
        private void PasteLast_Click(object sender, RoutedEventArgs e) => CloseAndInvoke(OnPasteLastClicked);
        private void ClipboardHistory_Click(object sender, RoutedEventArgs e) => CloseAndInvoke(OnClipboardHistoryClicked);
        private void HelpCenter_Click(object sender, RoutedEventArgs e) => CloseAndInvoke(OnHelpCenterClicked);
        private void Support_Click(object sender, RoutedEventArgs e) => CloseAndInvoke(OnSupportClicked);
        private void Feedback_Click(object sender, RoutedEventArgs e) => CloseAndInvoke(OnFeedbackClicked);
        private void Settings_Click(object sender, RoutedEventArgs e) => CloseAndInvoke(OnSettingsClicked);
        private void Exit_Click(object sender, RoutedEventArgs e) => CloseAndInvoke(OnExitClicked);

        // Hover handlers - закрывают подменю для обычных элементов
        private void RegularItem_MouseEnter(object sender, MouseEventArgs e) => CloseSubmenu();

        // Hover handlers - открывают подменю
        private void Microphone_MouseEnter(object sender, MouseEventArgs e) =>
            ShowSubmenuForButton((FrameworkElement)sender, BuildMicrophoneSubmenu);

        private void Language_MouseEnter(object sender, MouseEventArgs e) =>
            ShowSubmenuForButton((FrameworkElement)sender, BuildLanguageSubmenu);

        private void Ducking_MouseEnter(object sender, MouseEventArgs e) =>
            ShowSubmenuForButton((FrameworkElement)sender, BuildDuckingSubmenu);

        private void Tone_MouseEnter(object sender, MouseEventArgs e) =>
            ShowSubmenuForButton((FrameworkElement)sender, BuildToneSubmenu);

        private void RecentTranscriptions_MouseEnter(object sender, MouseEventArgs e) =>
            ShowSubmenuForButton((FrameworkElement)sender, BuildRecentTranscriptionsSubmenu);

        private void ClipboardHistory_MouseEnter(object sender, MouseEventArgs e) =>
            ShowSubmenuForButton((FrameworkElement)sender, BuildClipboardHistorySubmenu);

        // Click = hover для подменю (ничего не делаем)
        private void Microphone_Click(object sender, RoutedEventArgs e) { }
        private void Language_Click(object sender, RoutedEventArgs e) { }
        private void Ducking_Click(object sender, RoutedEventArgs e) { }
        private void Tone_Click(object sender, RoutedEventArgs e) { }
        /// <summary>
        /// Clicking the recent-transcriptions button opens the full history through its event,
        /// while hovering the same button shows the submenu.
        /// </summary>
        private void RecentTranscriptions_Click(object sender, RoutedEventArgs e) => CloseAndInvoke(OnTranscriptionHistoryClicked);

        /// <summary>
        /// Toggles the setting without hiding the menu and reports the new value to subscribers.
        /// </summary>
        private void AutoLayout_Click(object sender, RoutedEventArgs e)
        {
            _autoSwitchLayout = !_autoSwitchLayout;
            AutoLayoutCheck.Visibility = _autoSwitchLayout ? Visibility.Visible : Visibility.Collapsed;
            OnAutoSwitchLayoutChanged?.Invoke(_autoSwitchLayout);
        }

        /// <summary>
        /// Null or empty text becomes "". A 30-character name with maxLength 25 becomes its first
        /// 25 characters plus "...", 28 characters in all.
        /// </summary>
        private static string TruncateText(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "...";
        }
    }
}

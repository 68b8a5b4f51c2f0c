/*
 * Hosts the main application window: a sidebar of radio-button nav items decides which content
 * section is visible, and each section loads its data when it is shown. Settings controls are
 * filled from SettingsService by LoadSettings or LoadSettingsToUI under the _isLoadingSettings
 * guard, so change handlers persist only real user edits. Most of those handlers load the
 * settings, change one field, save, and start a background push through SyncService; other
 * controls wait for SaveButton_Click. History merges in-progress items, saved transcriptions and
 * the retry queue into one sorted list, which is paged into an observable collection as the user
 * scrolls. The clipboard, file-transcription, dictionary, snippet and referral sections each keep
 * their own small state, and closing the window only hides it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VALBEREL.Models;
using VALBEREL.Services;
using System.Collections.ObjectModel;

namespace VALBEREL.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Settings store passed in by the caller; handlers reload from it before each change
        /// instead of keeping a Settings object, so every save starts from the latest persisted
        /// state.
        /// </summary>
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Owned by this window and used here only to list the available microphones for the
        /// picker.
        /// </summary>
        private readonly AudioRecorderService _audioRecorder;
        /// <summary>
        /// Saved transcriptions as last read from SettingsService. The search box filters only this
        /// list, so processing and failed entries drop out while a search is active.
        /// </summary>
        private List<HistoryItem> _allHistory;
        /// <summary>
        /// The collection bound to HistoryListBox through its default collection view; it holds
        /// only the pages loaded so far, not the whole history.
        /// </summary>
        private ObservableCollection<HistoryItem> _displayedHistory;
        /// <summary>
        /// Full ordered list that pages are cut from; _historyLoadedCount is the index of the next
        /// item to copy from here into _displayedHistory.
        /// </summary>
        private List<HistoryItem> _sortedHistory = new List<HistoryItem>();
        /// <summary>
        /// Flipped by the toggle button; UpdateSidebarState derives every layout change from this
        /// one flag.
        /// </summary>
        private bool _isSidebarCollapsed = false;
        
        /// <summary>
        /// Items added per page: one page when history is (re)loaded and one more each time the
        /// list is scrolled near its end.
        /// </summary>
        private const int HistoryPageSize = 20;
        /// <summary>
        /// Number of _sortedHistory items already copied into _displayedHistory. Single deletes
        /// lower it, so the next Skip does not jump over an item that moved up.
        /// </summary>
        private int _historyLoadedCount = 0;
        /// <summary>
        /// Re-entrancy guard for LoadMoreHistoryItems, set only while a page is being copied.
        /// </summary>
        private bool _isLoadingMoreHistory = false;
        /// <summary>
        /// Set by MarkSettingsModified on a user edit; cleared by Save, Cancel and the initial
        /// LoadSettings.
        /// </summary>
        private bool _settingsModified = false;
        /// <summary>
        /// True while code, not the user, writes values into settings controls. Change handlers
        /// check it and return early, so programmatic fills are neither saved back, pushed, nor
        /// counted as edits.
        /// </summary>
        private bool _isLoadingSettings = false;
        /// <summary>
        /// Account address compared with the signed-in user's email to unlock admin-only controls.
        /// </summary>
        private const string AdminEmail = "admin@example.com";

        /// <summary>
        /// Lower-cases the current user's email and compares it with AdminEmail. A null anywhere
        /// along the chain (service, state, user or email) gives null, which never equals the
        /// constant, so the result is false.
        /// </summary>
        private bool IsAdmin
        {
            get
            {
                var user = AuthService.Instance?.AuthState?.User;
                return user?.Email?.ToLowerInvariant() == AdminEmail;
            }
        }

        /// <summary>
        /// Maps each collapsible nav item to the text it shows when the sidebar is expanded.
        /// Collapsing blanks the content and moves this text into the tooltip; only the items added
        /// in StoreNavItemContents take part.
        /// </summary>
        private Dictionary<RadioButton, string> _navItemContents = new Dictionary<RadioButton, string>();

        /// <summary>
        /// Builds the window around a shared SettingsService. The loaders run after
        /// InitializeComponent because they write into named controls, and the service event
        /// subscriptions are attached at the end of the constructor.
        /// </summary>
        public MainWindow(SettingsService settingsService)
        {
            InitializeComponent();
            _settingsService = settingsService;
            // Created per window; only GetAvailableMicrophones is used from it here.
            _audioRecorder = new AudioRecorderService();
            
            _allHistory = new List<HistoryItem>();
            _displayedHistory = new ObservableCollection<HistoryItem>();
            
            // LoadSettings fills controls under the loading guard; LoadMicrophones sets the guard
            // again because filling the microphone and quality combos raises selection handlers
            // that would otherwise save.
            LoadSettings();
            LoadMicrophones();
            LoadTheme();
            // History and account info are loaded once here; later refreshes come from navigation,
            // activation and service events.
            LoadHistory();
            LoadAccountInfo();
            
            // Fills the map that UpdateSidebarState walks; it must run after InitializeComponent
            // so the nav controls exist.
            StoreNavItemContents();

            // The Files tab depends on a network request, so the check waits until the window has
            // loaded. The lambda is async void, and RefreshFilesFeatureVisibilityAsync catches its
            // own exceptions.
            Loaded += async (s, e) => await RefreshFilesFeatureVisibilityAsync();

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v0.9.51";

            // Both text boxes capture key presses as hotkey combinations instead of receiving
            // typed text.
            PushToTalkInput.PreviewKeyDown += HotkeyInput_PreviewKeyDown;
            RepeatInsertInput.PreviewKeyDown += HotkeyInput_PreviewKeyDown;

            // The handlers for these service events marshal onto the Dispatcher before they touch
            // any control.
            AuthService.Instance.AuthStateChanged += OnAuthStateChanged;
            // Account info is refreshed on every activation, so the plan and usage shown follow
            // changes made while the window was in the background.
            Activated += (s, e) => LoadAccountInfo();
            SyncService.Instance.SettingsPulled += OnSettingsPulled;

            // History changes and retry-queue changes both lead to the same reload.
            _settingsService.HistoryChanged += OnHistoryChanged;
            RetryQueueService.Instance.QueueChanged += OnHistoryChanged;
        }

        /// <summary>
        /// Queues a history reload at Background priority, behind pending input and rendering. It
        /// is skipped while the History section is hidden, because NavItem_Checked reloads history
        /// whenever that section is shown again.
        /// </summary>
        private void OnHistoryChanged()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (HistorySection.Visibility == Visibility.Visible)
                {
                    LoadHistory();
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Only these four nav items swap text and tooltip when the sidebar collapses; the other
        /// nav items keep their content unchanged.
        /// </summary>
        private void StoreNavItemContents()
        {
            _navItemContents[NavHome] = "Home";
            _navItemContents[NavHistory] = "History";
            _navItemContents[NavDictionary] = "Dictionary";
            _navItemContents[NavTextExpansion] = "TextExpansion";
        }

        /// <summary>
        /// Flips the flag and applies the matching layout right away.
        /// </summary>
        private void SidebarToggle_Click(object sender, RoutedEventArgs e)
        {
            _isSidebarCollapsed = !_isSidebarCollapsed;
            UpdateSidebarState();
        }

        /// <summary>
        /// Applies one of two fixed layouts: a 60 px column with icon-only nav items, or a 220 px
        /// column with labels. In the narrow layout both logos are collapsed and the toggle button
        /// spans both grid columns, centered, so it stays reachable; the footer text, referral
        /// button and account card are hidden.
        /// </summary>
        private void UpdateSidebarState()
        {
            if (_isSidebarCollapsed)
            {
                SidebarColumn.Width = new GridLength(60);
                NavScrollViewer.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden;
                LogoExpanded.Visibility = Visibility.Collapsed;
                LogoCollapsed.Visibility = Visibility.Collapsed;
                SidebarToggleBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                System.Windows.Controls.Grid.SetColumn(SidebarToggleBtn, 0);
                System.Windows.Controls.Grid.SetColumnSpan(SidebarToggleBtn, 2);

                foreach (var kvp in _navItemContents)
                {
                    // The content is cleared and the label becomes the tooltip, so an icon-only
                    // item can still be identified by hovering over it.
                    kvp.Key.Content = "";
                    kvp.Key.ToolTip = kvp.Value;
                    kvp.Key.Padding = new Thickness(8);
                    kvp.Key.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                }

                DarkModeText.Visibility = Visibility.Collapsed;
                VersionText.Visibility = Visibility.Collapsed;
                ReferralButton.Visibility = Visibility.Collapsed;
                AccountMiniCard.Visibility = Visibility.Collapsed;

                FooterPanel.Margin = new Thickness(8, 0, 8, 20);
                // The toggle icon gets a different geometry in each state; the expanded branch
                // sets the other shape.
                ToggleIcon.Data = Geometry.Parse("M9 18l6-6-6-6");
            }
            else
            {
                SidebarColumn.Width = new GridLength(220);
                NavScrollViewer.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
                LogoExpanded.Visibility = Visibility.Visible;
                LogoCollapsed.Visibility = Visibility.Collapsed;
                SidebarToggleBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                System.Windows.Controls.Grid.SetColumn(SidebarToggleBtn, 1);
                System.Windows.Controls.Grid.SetColumnSpan(SidebarToggleBtn, 1);

                foreach (var kvp in _navItemContents)
                {
                    // Restores the stored label and the wider padding, and removes the tooltip so
                    // it does not duplicate the visible text.
                    kvp.Key.Content = kvp.Value;
                    kvp.Key.ToolTip = null;
                    kvp.Key.Padding = new Thickness(16, 12, 16, 12);
                    kvp.Key.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                }

                DarkModeText.Visibility = Visibility.Visible;
                VersionText.Visibility = Visibility.Visible;
                ReferralButton.Visibility = Visibility.Visible;
                AccountMiniCard.Visibility = Visibility.Visible;

                FooterPanel.Margin = new Thickness(16, 0, 16, 20);
                ToggleIcon.Data = Geometry.Parse("M15 18l-6-6 6-6");
            }
        }

        /// <summary>
        /// Collapses every content section before one is shown; CollapseSection tolerates null, so
        /// a missing section does not throw.
        /// </summary>
        private void HideAllSections()
        {
            CollapseSection(HomeSection);
            CollapseSection(HistorySection);
            CollapseSection(ClipboardSection);
            CollapseSection(FilesSection);
            CollapseSection(ProductsSection);
            CollapseSection(DictionarySection);
            CollapseSection(SnippetsSection);
            CollapseSection(TextExpansionSection);
            CollapseSection(SettingsSection);
            CollapseSection(GeneralSection);
            CollapseSection(SystemSection);
            CollapseSection(AccountSection);
            CollapseSection(ReferralSection);
        }

        /// <summary>
        /// Sets Collapsed and does nothing for a null element.
        /// </summary>
        internal static void CollapseSection(FrameworkElement el)
        {
            if (el != null)
                el.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs for whichever nav radio button becomes checked. The HomeSection null check skips
        /// events that can be raised while InitializeComponent is still building the tree, before
        /// the named fields are set. Each branch shows one section and refreshes its data; Files
        /// also fetches limits if they were never received, and both of its async calls are
        /// fire-and-forget. Settings, General and System all show the same SettingsSection.
        /// </summary>
        private void NavItem_Checked(object sender, RoutedEventArgs e)
        {
            if (HomeSection == null) return;

            if (sender is RadioButton navItem)
            {
                HideAllSections();

                if (navItem == NavHome) HomeSection.Visibility = Visibility.Visible;
                else if (navItem == NavHistory) { HistorySection.Visibility = Visibility.Visible; LoadHistory(); }
                else if (navItem == NavClipboard) { ClipboardSection.Visibility = Visibility.Visible; LoadClipboardHistory(); }
                else if (navItem == NavFiles) { FilesSection.Visibility = Visibility.Visible; if (_filesLimits == null) _ = RefreshFilesFeatureVisibilityAsync(); _ = LoadFilesJobsAsync(); }
                else if (navItem == NavProducts) ProductsSection.Visibility = Visibility.Visible;
                else if (navItem == NavDictionary) { DictionarySection.Visibility = Visibility.Visible; LoadDictionary(); }
                else if (navItem == NavSnippets) { SnippetsSection.Visibility = Visibility.Visible; LoadSnippets(); }
                else if (navItem == NavTextExpansion) { TextExpansionSection.Visibility = Visibility.Visible; TextExpansionSection.RefreshList(); }
                else if (navItem == NavSettings) SettingsSection.Visibility = Visibility.Visible;
                else if (navItem == NavGeneral) SettingsSection.Visibility = Visibility.Visible;
                else if (navItem == NavSystem) SettingsSection.Visibility = Visibility.Visible;
                else if (navItem == NavAccount)
                    if (AccountSection != null)
                        AccountSection.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Entry point for other code to open the settings page; it reuses the button handler with
        /// a plain RoutedEventArgs.
        /// </summary>
        public void OpenSettings()
        {
            SettingsButton_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Shows settings and unchecks the listed nav items so none looks selected while a non-nav
        /// page is open. The admin-only provider panel is re-evaluated on every open, so it follows
        /// whoever is signed in at that moment.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            HideAllSections();
            if (SettingsSection != null)
                SettingsSection.Visibility = Visibility.Visible;
            if (AdminProviderSection != null)
                AdminProviderSection.Visibility = IsAdmin ? Visibility.Visible : Visibility.Collapsed;
            NavHome.IsChecked = false;
            NavHistory.IsChecked = false;
            NavClipboard.IsChecked = false;
            NavFiles.IsChecked = false;
            NavProducts.IsChecked = false;
            NavDictionary.IsChecked = false;
            NavTextExpansion.IsChecked = false;
        }

        /// <summary>
        /// The toggle is checked exactly when the current theme is Dark.
        /// </summary>
        private void LoadTheme()
        {
            ThemeToggle.IsChecked = ThemeService.Instance.CurrentTheme == AppTheme.Dark;
        }

        /// <summary>
        /// The service flips the theme itself; the toggle's IsChecked is not read here.
        /// </summary>
        private void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            ThemeService.Instance.ToggleTheme();
        }

        /// <summary>
        /// Records an unsaved edit and reveals the Cancel button; it does nothing while controls
        /// are being filled from settings.
        /// </summary>
        private void MarkSettingsModified()
        {
            if (_isLoadingSettings) return;
            _settingsModified = true;
            
            if (CancelSettingsButton != null)
            {
                CancelSettingsButton.Visibility = Visibility.Visible;
            }
        }

        private void SettingChanged(object sender, RoutedEventArgs e)
        {
            MarkSettingsModified();
        }

        /// <summary>
        /// Reverts the controls to the stored settings. Handlers that save immediately have already
        /// persisted their values, so Cancel only undoes controls that wait for SaveButton_Click,
        /// such as the checkboxes and the volume slider.
        /// </summary>
        private void CancelSettings_Click(object sender, RoutedEventArgs e)
        {
            var settings = _settingsService.LoadSettings();
            LoadSettingsToUI(settings);
            _settingsModified = false;
            CancelSettingsButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Writes a Settings object into every settings control; used by Cancel and after settings
        /// are pulled by sync. Unlike LoadSettings it does not save a clamped volume back and does
        /// not reset _settingsModified. The finally clears the loading guard even if a control
        /// write throws, otherwise every later change handler would stay silenced.
        /// </summary>
        private void LoadSettingsToUI(Settings settings)
        {
            _isLoadingSettings = true;
            try
            {
            AutoStartCheckBox.IsChecked = settings.AutoStart;
            ShowOverlayCheckBox.IsChecked = settings.ShowOverlay;
            HideOverlayIdleCheckBox.IsChecked = settings.HideOverlayWhenIdle;
            PlaySoundsCheckBox.IsChecked = settings.PlaySoundOnStart;
            // Slider and label show the clamped value only, e.g. a stored 130 shows 100% and -5
            // shows 0%; the stored value is not changed here.
            var vol = Math.Clamp(settings.SoundVolume, 0, 100);
            SoundVolumeSlider.Value = vol;
            SoundVolumeLabel.Text = $"{vol}%";
            UseStreamingChunksCheckBox.IsChecked = settings.UseStreamingChunks;
            RealtimeStreamingCheckBox.IsChecked = settings.EnableRealtimeStreaming;
            // Checked means Overlap; SaveButton_Click maps the unchecked state back to Chrono.
            ChunkSpeedupCheckBox.IsChecked = settings.ChunkAssemblyMode == ChunkAssemblyMode.Overlap;
            SendErrorReportsCheckBox.IsChecked = settings.SendErrorReports;
            // The experimental streaming options are visible only to the admin account.
            ExperimentalStreamingPanel.Visibility = IsAdmin ? Visibility.Visible : Visibility.Collapsed;

            // Items are matched by comparing their Tag text with the setting's string form; when
            // no tag matches, the previous selection stays as it was.
            foreach (ComboBoxItem item in RetryCountComboBox.Items)
            {
                if (item.Tag?.ToString() == settings.TranscriptionRetryCount.ToString())
                {
                    RetryCountComboBox.SelectedItem = item;
                    break;
                }
            }

            foreach (ComboBoxItem item in ToneStyleComboBox.Items)
            {
                if (item.Tag?.ToString() == settings.ToneStyle.ToString())
                {
                    ToneStyleComboBox.SelectedItem = item;
                    break;
                }
            }
            // Runs after the tone selection so the edit button follows the tone just selected.
            UpdateEditToneStyleButtonVisibility();

            if (ReplaceProfanityCheck != null)
            {
                ReplaceProfanityCheck.IsChecked = settings.ReplaceProfanity;
            }

            foreach (ComboBoxItem item in ProviderComboBox.Items)
            {
                if (item.Tag?.ToString() == settings.Provider.ToString())
                {
                    ProviderComboBox.SelectedItem = item;
                    break;
                }
            }

            // Push-to-talk is formatted once and shown both in the input box and in the summary
            // label.
            var pttHotkey = FormatHotkey(settings.PushToTalkKey, settings.PushToTalkModifiers);
            PushToTalkInput.Text = pttHotkey;
            RepeatInsertInput.Text = FormatHotkey(settings.RepeatInsertKey, settings.RepeatInsertModifiers);
            CurrentHotkeyDisplay.Text = pttHotkey;
            // A binding with Key.None shows the not-assigned placeholder instead of a formatted
            // combination.
            ToggleHotkeyDisplay.Text = settings.ToggleRecordKey != Key.None
                ? FormatHotkey(settings.ToggleRecordKey, settings.ToggleRecordModifiers) : "Не назначена";
            // The translate label shows the RepeatInsert key pair, the same pair shown in
            // RepeatInsertInput.
            TranslateHotkeyDisplay.Text = settings.RepeatInsertKey != Key.None
                ? FormatHotkey(settings.RepeatInsertKey, settings.RepeatInsertModifiers) : "Не назначена";
            PasteLastHotkeyDisplay.Text = settings.PasteLastKey != Key.None
                ? FormatHotkey(settings.PasteLastKey, settings.PasteLastModifiers) : "Не назначена";

            // The interface language comes from LocalizationService, not from Settings, so the
            // combo reflects the language currently applied.
            var currentLang = LocalizationService.GetLanguageCode(LocalizationService.Instance.CurrentLanguage);
            foreach (ComboBoxItem item in InterfaceLanguageCombo.Items)
            {
                if (item.Tag?.ToString() == currentLang)
                {
                    InterfaceLanguageCombo.SelectedItem = item;
                    break;
                }
            }

            // A null recognition language selects the item tagged Russian.
            var recLang = settings.RecognitionLanguage ?? "Russian";
            foreach (ComboBoxItem item in RecognitionLanguageCombo.Items)
            {
                if (item.Tag?.ToString() == recLang)
                {
                    RecognitionLanguageCombo.SelectedItem = item;
                    break;
                }
            }

            // A null translation language selects the item tagged en.
            var translateLang = settings.TranslateLanguage ?? "en";
            foreach (ComboBoxItem item in TranslateLanguageCombo.Items)
            {
                if (item.Tag?.ToString() == translateLang)
                {
                    TranslateLanguageCombo.SelectedItem = item;
                    break;
                }
            }
            
            // Any mode other than None checks the box. Full pins the slider at 100; otherwise
            // DuckingLevel is clamped, e.g. Partial with a stored 120 shows 100%.
            DuckingEnabledCheckBox.IsChecked = settings.AudioDuckingMode != DuckingMode.None;
            var duckingSliderVal = settings.AudioDuckingMode == DuckingMode.Full ? 100 : Math.Clamp(settings.DuckingLevel, 0, 100);
            DuckingLevelSlider.Value = duckingSliderVal;
            DuckingLevelLabel.Text = $"{duckingSliderVal}%";
            UpdateDuckingLevelVisibility();

            PerAppStylesEnabledCheck.IsChecked = settings.PerAppStylesEnabled;
            PerAppStylesPanel.Visibility = settings.PerAppStylesEnabled ? Visibility.Visible : Visibility.Collapsed;
            // The per-app rows are rebuilt from this Settings object, so they match its rules
            // rather than the previous rows.
            BuildPerAppStylesUI(settings);
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// The level slider is shown only while ducking is enabled; the null check covers calls
        /// made before the panel exists.
        /// </summary>
        private void UpdateDuckingLevelVisibility()
        {
            if (DuckingLevelPanel != null)
            {
                DuckingLevelPanel.Visibility = (DuckingEnabledCheckBox.IsChecked ?? false)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Saved as soon as the box changes, without waiting for Save; the push runs on a
        /// thread-pool task and is not awaited.
        /// </summary>
        private void ReplaceProfanity_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingSettings) return;
            if (_settingsService == null) return;
            var settings = _settingsService.LoadSettings();
            settings.ReplaceProfanity = ReplaceProfanityCheck?.IsChecked == true;
            _settingsService.SaveSettings(settings);
            _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
        }

        // ---- Настройки по приложениям ----

        private void PerAppStylesEnabled_Changed(object sender, RoutedEventArgs e)
        {
            // Persists the per-app switch immediately and shows or hides the rows. Rows are
            // rebuilt only when turning it on; turning it off keeps the stored rules untouched.
            if (_isLoadingSettings) return;
            if (_settingsService == null) return;
            var settings = _settingsService.LoadSettings();
            settings.PerAppStylesEnabled = PerAppStylesEnabledCheck.IsChecked == true;
            _settingsService.SaveSettings(settings);
            _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());

            PerAppStylesPanel.Visibility = settings.PerAppStylesEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (settings.PerAppStylesEnabled) BuildPerAppStylesUI(settings);
        }

        // Список «рекомендуемых» приложений для подбора правил (отображаемое имя, имя exe)
        private static readonly CuratedApp[] CuratedApps = new[]
        {
            new CuratedApp("Telegram", "telegram.exe", ToneStyle.Readable),
            new CuratedApp("Терминал / PowerShell", "windowsterminal.exe", ToneStyle.Neutral, "powershell.exe", "pwsh.exe", "cmd.exe"),
            new CuratedApp("VS Code", "code.exe", ToneStyle.Neutral),
            new CuratedApp("Discord", "discord.exe", ToneStyle.Readable),
            new CuratedApp("Slack", "slack.exe", ToneStyle.Readable),
            new CuratedApp("WhatsApp", "whatsapp.exe", ToneStyle.Readable),
            new CuratedApp("Блокнот", "notepad.exe", ToneStyle.Neutral),
        };

        /// <summary>
        /// One curated entry: a label, all executable names that count as the same app, and the
        /// tone a new row starts with when none of those names has a rule. The first exe is
        /// required and any further names follow it, so one row can cover several processes.
        /// </summary>
        private sealed class CuratedApp
        {
            public string DisplayName = "";
            public string[] Exes = Array.Empty<string>();
            public ToneStyle Recommended;
            public CuratedApp() { }
            public CuratedApp(string display, string exe, ToneStyle rec, params string[] others) { DisplayName = display; Exes = new[] { exe }.Concat(others).ToArray(); Recommended = rec; }
        }

        /// <summary>
        /// Tones offered in per-app rows; a stored tone missing from this list makes
        /// CreateToneCombo fall back to the first entry.
        /// </summary>
        private static readonly ToneStyle[] PerAppToneChoices = new[]
        {
            ToneStyle.None, ToneStyle.Neutral, ToneStyle.Readable, ToneStyle.Concise, ToneStyle.Summary, ToneStyle.Theses, ToneStyle.Formal,
        };

        /// <summary>
        /// Rebuilds the per-app rows from scratch. A curated app gets a row when any of its
        /// executables is found locally or already has a rule. Each stored rule whose exe is not
        /// covered by a curated row then gets its own row labelled with the exe name. The added set
        /// keeps any exe from appearing in two rows.
        /// </summary>
        private void BuildPerAppStylesUI(Settings settings)
        {
            if (PerAppRowsContainer == null) return;
            PerAppRowsContainer.Children.Clear();

            var added = new HashSet<string>();
            foreach (var app in CuratedApps)
            {
                // Stops at the first executable that IsAppAvailable finds.
                var installed = app.Exes.Any(IsAppAvailable);
                var hasRule = app.Exes.Any(x => settings.PerAppStyles.ContainsKey(x));
                if (!installed && !hasRule) continue; // нет такой программы и нет правила — не показываем

                var current = app.Recommended;
                // The row's tone is the first stored rule among its executables, else the
                // recommended tone; e.g. with exes a.exe and b.exe where only b.exe has a rule,
                // b.exe's tone is used.
                foreach (var x in app.Exes) if (settings.PerAppStyles.TryGetValue(x, out var t)) { current = t; break; }
                AddPerAppRow(app.DisplayName, app.Exes, hasRule, current);
                foreach (var x in app.Exes) added.Add(x);
            }
            // Правила для прочих exe (добавленные через «Добавить запущенное»)
            foreach (var kv in settings.PerAppStyles.ToList())
            {
                // Already shown inside a curated row.
                if (added.Contains(kv.Key)) continue;
                AddPerAppRow(kv.Key, new[] { kv.Key }, true, kv.Value);
                added.Add(kv.Key);
            }
        }

        /// <summary>
        /// Builds one three-column row: label, enable checkbox and tone combo. A checked box means
        /// rules exist for the row: checking writes the combo's tone for every exe of the row,
        /// unchecking removes them, and a tone change writes only while the row is checked. Each
        /// lambda captures this row's exes and combo, so it edits only its own keys.
        /// </summary>
        private void AddPerAppRow(string displayName, string[] exes, bool enabled, ToneStyle tone)
        {
            var row = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new TextBlock { Text = displayName, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            var check = new CheckBox { IsChecked = enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            var combo = CreateToneCombo(tone);
            // A row without a rule still shows its default tone, but the combo stays disabled
            // until the box is checked.
            combo.IsEnabled = enabled;

            Grid.SetColumn(name, 0); Grid.SetColumn(check, 1); Grid.SetColumn(combo, 2);
            row.Children.Add(name); row.Children.Add(check); row.Children.Add(combo);

            // Handlers are attached after the initial checkbox and combo values are set, so
            // building a row does not itself write any rule.
            check.Checked += (_, _) => { combo.IsEnabled = true; ApplyPerAppRule(exes, SelectedTone(combo)); };
            check.Unchecked += (_, _) => { combo.IsEnabled = false; RemovePerAppRule(exes); };
            combo.SelectionChanged += (_, _) => { if (check.IsChecked == true) ApplyPerAppRule(exes, SelectedTone(combo)); };

            PerAppRowsContainer.Children.Add(row);
        }

        /// <summary>
        /// Fixed-width combo of PerAppToneChoices, each item's Tag holding the ToneStyle value. The
        /// rounded styles are applied when found; a missing resource is swallowed and the combo
        /// keeps its default look.
        /// </summary>
        private ComboBox CreateToneCombo(ToneStyle current)
        {
            var combo = new ComboBox { Width = 160, VerticalAlignment = VerticalAlignment.Center };
            try { combo.Style = (Style)FindResource("RoundedComboBoxStyle"); combo.ItemContainerStyle = (Style)FindResource("RoundedComboBoxItemStyle"); } catch { }
            foreach (ToneStyle t in PerAppToneChoices)
            {
                var item = new ComboBoxItem { Tag = t, Content = ToneDisplayName(t) };
                combo.Items.Add(item);
                if (t == current) combo.SelectedItem = item;
            }
            // Falls back to the first choice, None, when the current tone is not offered.
            if (combo.SelectedItem == null && combo.Items.Count > 0) combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Looks up a localized label under a key built from the enum name, e.g. Formal looks up
        /// Settings_ToneFormal; without a string resource the enum name itself is shown.
        /// </summary>
        private string ToneDisplayName(ToneStyle t)
        {
            try { if (TryFindResource("Settings_Tone" + t.ToString()) is string s) return s; } catch { }
            return t.ToString();
        }

        /// <summary>
        /// Reads the ToneStyle from the selected item's Tag; with no valid selection the rule uses
        /// Neutral.
        /// </summary>
        private static ToneStyle SelectedTone(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is ToneStyle t) return t;
            return ToneStyle.Neutral;
        }

        /// <summary>
        /// Writes the same tone for every listed exe in a single load and save, overwriting
        /// existing keys, then pushes in the background.
        /// </summary>
        private void ApplyPerAppRule(string[] exes, ToneStyle tone)
        {
            if (_settingsService == null) return;
            var s = _settingsService.LoadSettings();
            foreach (var x in exes) s.PerAppStyles[x] = tone;
            _settingsService.SaveSettings(s);
            _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
        }

        /// <summary>
        /// Removes each listed exe in a single load and save; names that had no rule are simply
        /// skipped by Dictionary.Remove.
        /// </summary>
        private void RemovePerAppRule(string[] exes)
        {
            if (_settingsService == null) return;
            var s = _settingsService.LoadSettings();
            foreach (var x in exes) s.PerAppStyles.Remove(x);
            _settingsService.SaveSettings(s);
            _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
        }

        // Грубая проверка: исполняемый файл есть среди запущенных или в Path/App Paths (реестр)
        private static bool IsAppAvailable(string exe)
        {
            try
            {
                // Process names come without the extension, so a trailing .exe is cut off
                // case-insensitively, e.g. Code.EXE becomes Code.
                var name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;
                if (Process.GetProcessesByName(name).Length > 0) return true;
                // Next checks the machine-wide and then the per-user App Paths registry keys for
                // the full exe name; either key being present counts as available.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                if (key != null) return true;
                using var key2 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                if (key2 != null) return true;
            }
            catch { }
            // Reached when nothing matched or any process or registry call threw; both count as
            // not available.
            return false;
        }

        /// <summary>
        /// Offers a context menu of running processes that have a titled main window, one entry per
        /// lowercase exe name. Picking an entry stores a Neutral rule for that exe and rebuilds the
        /// rows; an exe already covered by a curated row shows up in that row. Processes that throw
        /// while being inspected are skipped.
        /// </summary>
        private void AddRunningApp_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            var seen = new HashSet<string>();
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.MainWindowHandle == IntPtr.Zero || string.IsNullOrEmpty(p.MainWindowTitle)) continue;
                    var exe = (p.ProcessName + ".exe").ToLowerInvariant();
                    // HashSet.Add returns false for a name already listed, so several windows of
                    // one program give one menu entry.
                    if (!seen.Add(exe)) continue;
                    var item = new MenuItem { Header = p.ProcessName + " (" + exe + ")" };
                    var exeCapture = exe;
                    item.Click += (_, _) => { ApplyPerAppRule(new[] { exeCapture }, ToneStyle.Neutral); BuildPerAppStylesUI(_settingsService.LoadSettings()); };
                    menu.Items.Add(item);
                }
                catch { }
            }
            // An empty menu still opens, showing a single disabled dash entry.
            if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "—", IsEnabled = false });
            menu.PlacementTarget = sender as UIElement;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Startup variant of LoadSettingsToUI: the same control fills, plus repair of an
        /// out-of-range volume in storage. The volume is saved and pushed only when clamping
        /// changed it, e.g. a stored 150 is written back as 100; a stored 80 causes no save.
        /// </summary>
        private void LoadSettings()
        {
            var settings = _settingsService.LoadSettings();
            _isLoadingSettings = true;
            try
            {
            
            AutoStartCheckBox.IsChecked = settings.AutoStart;
            ShowOverlayCheckBox.IsChecked = settings.ShowOverlay;
            HideOverlayIdleCheckBox.IsChecked = settings.HideOverlayWhenIdle;
            PlaySoundsCheckBox.IsChecked = settings.PlaySoundOnStart;
            var volume = Math.Clamp(settings.SoundVolume, 0, 100);
            if (settings.SoundVolume != volume)
            {
                settings.SoundVolume = volume;
                _settingsService.SaveSettings(settings);
                _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
            }
            SoundVolumeSlider.Value = volume;
            SoundVolumeLabel.Text = $"{volume}%";
            UseStreamingChunksCheckBox.IsChecked = settings.UseStreamingChunks;
            RealtimeStreamingCheckBox.IsChecked = settings.EnableRealtimeStreaming;
            ChunkSpeedupCheckBox.IsChecked = settings.ChunkAssemblyMode == ChunkAssemblyMode.Overlap;
            SendErrorReportsCheckBox.IsChecked = settings.SendErrorReports;

            foreach (ComboBoxItem item in RetryCountComboBox.Items)
            {
                if (item.Tag?.ToString() == settings.TranscriptionRetryCount.ToString())
                {
                    RetryCountComboBox.SelectedItem = item;
                    break;
                }
            }

            foreach (ComboBoxItem item in ToneStyleComboBox.Items)
            {
                if (item.Tag?.ToString() == settings.ToneStyle.ToString())
                {
                    ToneStyleComboBox.SelectedItem = item;
                    break;
                }
            }
            UpdateEditToneStyleButtonVisibility();

            if (ReplaceProfanityCheck != null)
            {
                ReplaceProfanityCheck.IsChecked = settings.ReplaceProfanity;
            }

            foreach (ComboBoxItem item in ProviderComboBox.Items)
            {
                if (item.Tag?.ToString() == settings.Provider.ToString())
                {
                    ProviderComboBox.SelectedItem = item;
                    break;
                }
            }

            var pttHotkey = FormatHotkey(settings.PushToTalkKey, settings.PushToTalkModifiers);
            PushToTalkInput.Text = pttHotkey;
            RepeatInsertInput.Text = FormatHotkey(settings.RepeatInsertKey, settings.RepeatInsertModifiers);
            CurrentHotkeyDisplay.Text = pttHotkey;
            ToggleHotkeyDisplay.Text = settings.ToggleRecordKey != Key.None
                ? FormatHotkey(settings.ToggleRecordKey, settings.ToggleRecordModifiers)
                : "Не назначена";
            TranslateHotkeyDisplay.Text = settings.RepeatInsertKey != Key.None
                ? FormatHotkey(settings.RepeatInsertKey, settings.RepeatInsertModifiers)
                : "Не назначена";
            PasteLastHotkeyDisplay.Text = settings.PasteLastKey != Key.None
                ? FormatHotkey(settings.PasteLastKey, settings.PasteLastModifiers)
                : "Не назначена";

            var currentLang = LocalizationService.GetLanguageCode(LocalizationService.Instance.CurrentLanguage);
            foreach (ComboBoxItem item in InterfaceLanguageCombo.Items)
            {
                if (item.Tag?.ToString() == currentLang)
                {
                    InterfaceLanguageCombo.SelectedItem = item;
                    break;
                }
            }

            var recLang = settings.RecognitionLanguage ?? "Russian";
            foreach (ComboBoxItem item in RecognitionLanguageCombo.Items)
            {
                if (item.Tag?.ToString() == recLang)
                {
                    RecognitionLanguageCombo.SelectedItem = item;
                    break;
                }
            }

            DuckingEnabledCheckBox.IsChecked = settings.AudioDuckingMode != DuckingMode.None;
            var duckingSliderPos = settings.AudioDuckingMode == DuckingMode.Full ? 100 : Math.Clamp(settings.DuckingLevel, 0, 100);
            DuckingLevelSlider.Value = duckingSliderPos;
            if (DuckingLevelLabel != null)
                DuckingLevelLabel.Text = $"{duckingSliderPos}%";
            UpdateDuckingLevelVisibility();

            var translateLang = settings.TranslateLanguage ?? "en";
            foreach (ComboBoxItem item in TranslateLanguageCombo.Items)
            {
                if (item.Tag?.ToString() == translateLang)
                {
                    TranslateLanguageCombo.SelectedItem = item;
                    break;
                }
            }

            PerAppStylesEnabledCheck.IsChecked = settings.PerAppStylesEnabled;
            PerAppStylesPanel.Visibility = settings.PerAppStylesEnabled ? Visibility.Visible : Visibility.Collapsed;
            BuildPerAppStylesUI(settings);
            }
            finally
            {
                _isLoadingSettings = false;
            }
            // Cleared after the finally block, so the initial fill never leaves the Cancel button
            // visible.
            _settingsModified = false;
            if (CancelSettingsButton != null)
                CancelSettingsButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fills the microphone picker and the audio-quality combo. The saved microphone is
        /// selected only if it is still in the device list; otherwise the first device is shown
        /// without saving that choice. The effective quality is recomputed for the active
        /// microphone and then selected by tag.
        /// </summary>
        private void LoadMicrophones()
        {
            _isLoadingSettings = true;
            try
            {
                var microphones = _audioRecorder.GetAvailableMicrophones();
                MicrophoneComboBox.ItemsSource = microphones;

                var settings = _settingsService.LoadSettings();
                if (!string.IsNullOrEmpty(settings.SelectedMicrophone) && microphones.Contains(settings.SelectedMicrophone))
                {
                    MicrophoneComboBox.SelectedItem = settings.SelectedMicrophone;
                }
                else if (microphones.Count > 0)
                {
                    MicrophoneComboBox.SelectedIndex = 0;
                }

                // Falls back to the saved name when nothing is selected, for example when no
                // device was found.
                var activeMic = MicrophoneComboBox.SelectedItem as string ?? settings.SelectedMicrophone;
                SettingsService.RefreshEffectiveAudioQuality(settings, activeMic);

                var effective = SettingsService.EffectiveAudioQuality;
                foreach (var item in AudioQualityCombo.Items)
                {
                    if (item is ComboBoxItem cbi && (cbi.Tag as string) == effective)
                    {
                        AudioQualityCombo.SelectedItem = cbi;
                        break;
                    }
                }
                // Index 1 is used when the effective value matches no item's tag.
                if (AudioQualityCombo.SelectedItem == null)
                    AudioQualityCombo.SelectedIndex = 1;

                UpdateWebcamMicHint(settings, activeMic);
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Joins the modifiers in the fixed order Ctrl, Alt, Shift, Win and then the key name with
        /// a plus sign, e.g. Control and Shift with Key.K give Ctrl+Shift+K; with no modifiers the
        /// key name alone is returned, such as F9.
        /// </summary>
        internal static string FormatHotkey(Key key, ModifierKeys modifiers)
        {
            var parts = new List<string>();
            if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
            parts.Add(key.ToString());
            return string.Join("+", parts);
        }

        /// <summary>
        /// Maps English language names to their native spelling, ignoring case; any other value,
        /// including one already in native form, is returned unchanged, e.g. german becomes Deutsch
        /// and Deutsch stays Deutsch.
        /// </summary>
        internal static string MigrateRecognitionLanguage(string language)
        {
            Dictionary<string, string> enumToNative = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Russian", "Русский" },
                { "English", "English" },
                { "Spanish", "Español" },
                { "German", "Deutsch" },
                { "French", "Français" },
                { "Italian", "Italiano" },
                { "Portuguese", "Português" },
                { "Chinese", "中文" },
                { "Japanese", "日本語" },
                { "Korean", "한국어" },
                { "Arabic", "العربية" },
                { "Hindi", "हिन्दी" },
                { "Turkish", "Türkçe" },
                { "Polish", "Polski" },
                { "Ukrainian", "Українська" }
            };

            if (enumToNative.TryGetValue(language, out string? val))
                return val;

            return language;
        }

        /// <summary>
        /// Captures a hotkey instead of text; marking the event handled keeps the key out of the
        /// text box. Alt combinations arrive as Key.System, so the real key is read from SystemKey.
        /// A modifier pressed alone is stored as that key without modifiers, e.g. LeftCtrl; any
        /// other key is stored with the modifiers held at that moment, e.g. Ctrl+Shift+F9.
        /// </summary>
        private void HotkeyInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var textBox = sender as TextBox;
            
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt ||
                key == Key.RightAlt || key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LWin || key == Key.RWin)
            {
                if (textBox != null)
                {
                    textBox.Text = FormatHotkey(key, ModifierKeys.None);
                    // The HotkeyData in Tag is what SaveButton_Click reads; the text is only for
                    // display.
                    textBox.Tag = new HotkeyData { Key = key, Modifiers = ModifierKeys.None };
                }
                return;
            }
            
            var modifiers = Keyboard.Modifiers;
            if (textBox != null)
            {
                textBox.Text = FormatHotkey(key, modifiers);
                textBox.Tag = new HotkeyData { Key = key, Modifiers = modifiers };
            }
        }

        /// <summary>
        /// Copies the save-on-demand controls into freshly loaded settings, persists and pushes
        /// them, then applies the side effects: autostart, hotkeys, microphone, sound service and
        /// overlay idle state. An undetermined checkbox falls back to a fixed default per field.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var settings = _settingsService.LoadSettings();
            
            settings.AutoStart = AutoStartCheckBox.IsChecked ?? false;
            settings.ShowOverlay = ShowOverlayCheckBox.IsChecked ?? true;
            settings.HideOverlayWhenIdle = HideOverlayIdleCheckBox.IsChecked ?? false;
            settings.PlaySoundOnStart = PlaySoundsCheckBox.IsChecked ?? true;
            // Start and stop sounds both follow the one checkbox.
            settings.PlaySoundOnStop = PlaySoundsCheckBox.IsChecked ?? true;
            settings.SoundVolume = (int)SoundVolumeSlider.Value;
            settings.UseStreamingChunks = UseStreamingChunksCheckBox.IsChecked ?? true;
            settings.EnableRealtimeStreaming = RealtimeStreamingCheckBox.IsChecked ?? false;
            settings.ChunkAssemblyMode = (ChunkSpeedupCheckBox.IsChecked ?? false) ? ChunkAssemblyMode.Overlap : ChunkAssemblyMode.Chrono;
            settings.SendErrorReports = SendErrorReportsCheckBox.IsChecked ?? true;
            // Error reporting is switched on or off right away, before the settings are written.
            ErrorReportService.SetEnabled(settings.SendErrorReports);

            // Tags are parsed; a missing or non-numeric tag leaves the stored retry count
            // unchanged.
            if (RetryCountComboBox.SelectedItem is ComboBoxItem retryItem)
            {
                var retryCountStr = retryItem.Tag as string;
                if (retryCountStr != null && int.TryParse(retryCountStr, out int retryCount))
                {
                    settings.TranscriptionRetryCount = retryCount;
                }
            }

            // A tag that is not a ToneStyle name, such as the create-new entry, leaves the stored
            // tone unchanged.
            if (ToneStyleComboBox.SelectedItem is ComboBoxItem toneItem)
            {
                var toneStr = toneItem.Tag as string;
                if (toneStr != null && Enum.TryParse<ToneStyle>(toneStr, out ToneStyle tone))
                {
                    settings.ToneStyle = tone;
                }
            }

            // Only the admin account can pick a provider; for everyone else, and for an
            // unrecognised tag, Provider is reset to the fixed default on every save.
            if (IsAdmin && ProviderComboBox.SelectedItem is ComboBoxItem providerItem && providerItem.Tag is string providerStr)
            {
                if (Enum.TryParse<TranscriptionProvider>(providerStr, out var provider))
                {
                    settings.Provider = provider;
                }
                else
                {
                    settings.Provider = TranscriptionProvider.OpenAIWhisper;
                }
            }
            else
            {
                settings.Provider = TranscriptionProvider.OpenAIWhisper;
            }

            // An empty string is stored when no microphone is selected.
            settings.SelectedMicrophone = MicrophoneComboBox.SelectedItem?.ToString() ?? "";
            // The level is saved from the slider even when ducking is off; the mode itself is
            // stored by DuckingMode_Changed.
            settings.DuckingLevel = (int)DuckingLevelSlider.Value;

            if (TranslateLanguageCombo.SelectedItem is ComboBoxItem translateItem)
            {
                var translateLanguage = translateItem.Tag as string;
                if (translateLanguage != null)
                {
                    settings.TranslateLanguage = translateLanguage;
                }
            }

            // A hotkey is written only when a combination was captured in the box, because Tag
            // stays empty until a key is pressed there.
            if (PushToTalkInput.Tag is HotkeyData pttData)
            {
                settings.PushToTalkKey = pttData.Key;
                settings.PushToTalkModifiers = pttData.Modifiers;
            }

            if (RepeatInsertInput.Tag is HotkeyData rpData)
            {
                settings.RepeatInsertKey = rpData.Key;
                settings.RepeatInsertModifiers = rpData.Modifiers;
            }

            // Persisted first; the App-level calls below then apply the hotkeys, microphone and
            // sound settings.
            _settingsService.SaveSettings(settings);
            _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
            _settingsService.SetAutoStart(settings.AutoStart);
            
            App.ReapplyHotkeys();
            App.ApplySelectedMicrophone();
            
            if (Application.Current is App app)
            {
                var soundService = app.GetSoundService();
                if (soundService != null)
                {
                    // The sound service is enabled if either sound flag is set; volume is the
                    // slider value already truncated to an int above.
                    soundService.Enabled = settings.PlaySoundOnStart || settings.PlaySoundOnStop;
                    soundService.Volume = settings.SoundVolume;
                }
                app.RefreshOverlayIdle();
            }

            _settingsModified = false;
            // Everything is now saved, so the pending-edit state and the Cancel button are
            // cleared.
            CancelSettingsButton.Visibility = Visibility.Collapsed;            
            CustomDialog.ShowInfo(this, "Готово", "Настройки сохранены", "OK");
        }

        /// <summary>
        /// Edits the push-to-talk hotkey through a modal dialog and applies it at once, separately
        /// from SaveButton_Click. The current binding preloads the dialog, and cancelling it
        /// changes nothing.
        /// </summary>
        private void ChangeHotkey_Click(object sender, MouseButtonEventArgs e)
        {
            var hotkeyDialog = new HotkeyDialog();
            hotkeyDialog.Owner = this;

            var settings = _settingsService.LoadSettings();
            hotkeyDialog.SetCurrentHotkey(settings.PushToTalkKey, settings.PushToTalkModifiers);

            if (hotkeyDialog.ShowDialog() == true)
            {
                settings.PushToTalkKey = hotkeyDialog.SelectedKey;
                settings.PushToTalkModifiers = hotkeyDialog.SelectedModifiers;
                _settingsService.SaveSettings(settings);
                _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
                App.ReapplyHotkeys();

                // Both places that show the push-to-talk key are updated with the new text.
                var hotkeyText = FormatHotkey(hotkeyDialog.SelectedKey, hotkeyDialog.SelectedModifiers);
                CurrentHotkeyDisplay.Text = hotkeyText;
                PushToTalkInput.Text = hotkeyText;
                CustomDialog.ShowInfo(this, "Готово", "Горячая клавиша обновлена и уже работает.", "OK");
            }
        }

        /// <summary>
        /// Saves the new microphone immediately, then reselects the quality combo under the loading
        /// guard, so that programmatic selection is not stored as a user quality choice. It reads
        /// SettingsService.EffectiveAudioQuality as it stands after the save.
        /// </summary>
        private void MicrophoneCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingSettings) return;
            if (MicrophoneComboBox.SelectedItem is string selectedMic)
            {
                var settings = _settingsService.LoadSettings();
                settings.SelectedMicrophone = selectedMic;
                _settingsService.SaveSettings(settings);

                _isLoadingSettings = true;
                try
                {
                    var effective = SettingsService.EffectiveAudioQuality;
                    foreach (var item in AudioQualityCombo.Items)
                    {
                        if (item is ComboBoxItem cbi && (cbi.Tag as string) == effective)
                        {
                            AudioQualityCombo.SelectedItem = cbi;
                            break;
                        }
                    }
                }
                finally
                {
                    _isLoadingSettings = false;
                }

                UpdateWebcamMicHint(settings, selectedMic);
                // The push and the microphone switch run after the combo and hint are updated.
                _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
                App.ApplySelectedMicrophone();
            }
        }

        /// <summary>
        /// Shows a hint under the microphone picker only for a webcam microphone. The microphone is
        /// the one passed in, else the combo selection, else the saved name. Lines are added for an
        /// active automatic webcam profile or for best quality, and a tone recommendation when
        /// ToneStyle is None; with no lines the hint is hidden, otherwise the lines are joined with
        /// spaces.
        /// </summary>
        private void UpdateWebcamMicHint(Settings settings, string? activeMic = null)
        {
            if (WebcamMicHintText == null)
                return;

            var mic = !string.IsNullOrWhiteSpace(activeMic)
                ? activeMic
                : MicrophoneComboBox?.SelectedItem as string ?? settings.SelectedMicrophone;

            if (!SettingsService.IsWebcamMicrophone(mic))
            {
                WebcamMicHintText.Visibility = Visibility.Collapsed;
                return;
            }

            var lines = new List<string>();
            if (SettingsService.IsWebcamAutoProfileActive)
            {
                lines.Add("Микрофон веб-камеры: автоматически включено максимальное качество передачи голоса (64 кбит/с).");
            }
            else if (SettingsService.EffectiveAudioQuality == "best")
            {
                lines.Add("Микрофон веб-камеры: активно максимальное качество передачи голоса (64 кбит/с).");
            }

            if (settings.ToneStyle == ToneStyle.None)
            {
                lines.Add("Для далёких микрофонов веб-камер рекомендуется выбрать стиль «Нейтральный» — он исправляет нечёткие окончания слов по контексту фразы без изменения смысла.");
            }

            if (lines.Count == 0)
            {
                WebcamMicHintText.Visibility = Visibility.Collapsed;
                return;
            }

            WebcamMicHintText.Text = string.Join(" ", lines);
            WebcamMicHintText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A manual quality choice is stored with AudioQualityUserSelected set, and the hint is
        /// refreshed for the microphone currently in the combo.
        /// </summary>
        private void AudioQualityCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingSettings) return;
            if (AudioQualityCombo.SelectedItem is ComboBoxItem item && item.Tag is string quality)
            {
                var settings = _settingsService.LoadSettings();
                settings.AudioQuality = quality;
                settings.AudioQualityUserSelected = true;
                _settingsService.SaveSettings(settings);
                UpdateWebcamMicHint(settings);
                _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
            }
        }

        /// <summary>
        /// Applies the interface language immediately, including while controls are being filled;
        /// only the modified mark is suppressed during a load.
        /// </summary>
        private void InterfaceLanguageCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (InterfaceLanguageCombo.SelectedItem is ComboBoxItem item && item.Tag is string langCode)
            {
                LocalizationService.Instance.SetLanguageByCode(langCode);
            }
            MarkSettingsModified();
        }

        /// <summary>
        /// Saved immediately, and the edit is also marked so the Cancel button appears.
        /// </summary>
        private void RecognitionLanguageCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingSettings) return;
            if (RecognitionLanguageCombo.SelectedItem is ComboBoxItem item && item.Tag is string recLang)
            {
                var settings = _settingsService.LoadSettings();
                settings.RecognitionLanguage = recLang;
                _settingsService.SaveSettings(settings);
                _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
            }
            MarkSettingsModified();
        }

        /// <summary>
        /// Same dialog flow as push-to-talk, for the toggle-record hotkey; no confirmation message
        /// follows.
        /// </summary>
        private void ChangeToggleHotkey_Click(object sender, MouseButtonEventArgs e)
        {
            var hotkeyDialog = new HotkeyDialog();
            hotkeyDialog.Owner = this;

            var settings = _settingsService.LoadSettings();
            hotkeyDialog.SetCurrentHotkey(settings.ToggleRecordKey, settings.ToggleRecordModifiers);

            if (hotkeyDialog.ShowDialog() == true)
            {
                settings.ToggleRecordKey = hotkeyDialog.SelectedKey;
                settings.ToggleRecordModifiers = hotkeyDialog.SelectedModifiers;
                _settingsService.SaveSettings(settings);
                _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
                App.ReapplyHotkeys();
                ToggleHotkeyDisplay.Text = FormatHotkey(hotkeyDialog.SelectedKey, hotkeyDialog.SelectedModifiers);
            }
        }

        /// <summary>
        /// Writes the RepeatInsert key pair, which this window shows as the translate hotkey.
        /// </summary>
        private void ChangeTranslateHotkey_Click(object sender, MouseButtonEventArgs e)
        {
            var hotkeyDialog = new HotkeyDialog();
            hotkeyDialog.Owner = this;

            var settings = _settingsService.LoadSettings();
            hotkeyDialog.SetCurrentHotkey(settings.RepeatInsertKey, settings.RepeatInsertModifiers);

            if (hotkeyDialog.ShowDialog() == true)
            {
                settings.RepeatInsertKey = hotkeyDialog.SelectedKey;
                settings.RepeatInsertModifiers = hotkeyDialog.SelectedModifiers;
                _settingsService.SaveSettings(settings);
                _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
                App.ReapplyHotkeys();
                TranslateHotkeyDisplay.Text = FormatHotkey(hotkeyDialog.SelectedKey, hotkeyDialog.SelectedModifiers);
            }
        }

        /// <summary>
        /// Same dialog flow for the paste-last hotkey, with a confirmation message after it is
        /// applied.
        /// </summary>
        private void ChangePasteLastHotkey_Click(object sender, MouseButtonEventArgs e)
        {
            var hotkeyDialog = new HotkeyDialog();
            hotkeyDialog.Owner = this;

            var settings = _settingsService.LoadSettings();
            hotkeyDialog.SetCurrentHotkey(settings.PasteLastKey, settings.PasteLastModifiers);

            if (hotkeyDialog.ShowDialog() == true)
            {
                settings.PasteLastKey = hotkeyDialog.SelectedKey;
                settings.PasteLastModifiers = hotkeyDialog.SelectedModifiers;
                _settingsService.SaveSettings(settings);
                _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
                App.ReapplyHotkeys();
                PasteLastHotkeyDisplay.Text = FormatHotkey(hotkeyDialog.SelectedKey, hotkeyDialog.SelectedModifiers);
                CustomDialog.ShowInfo(this, "Готово", "Горячая клавиша обновлена и уже работает.", "OK");
            }
        }

        /// <summary>
        /// Turning ducking on stores Partial with the current slider level, or 75 if the slider is
        /// absent; Full is never written here. The mode is saved, pushed and handed to App at once.
        /// </summary>
        private void DuckingMode_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingSettings) return;
            if (DuckingEnabledCheckBox == null) return;
            var settings = _settingsService.LoadSettings();
            var mode = (DuckingEnabledCheckBox.IsChecked ?? false) ? DuckingMode.Partial : DuckingMode.None; // Partial — приглушение на уровень со слайдера
            settings.AudioDuckingMode = mode;
            settings.DuckingLevel = (int)(DuckingLevelSlider?.Value ?? 75);
            _settingsService.SaveSettings(settings);
            _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
            App.UpdateDuckingMode(mode, settings.DuckingLevel);
            UpdateDuckingLevelVisibility();
            MarkSettingsModified();
        }

        /// <summary>
        /// Updates the label only, e.g. 42.7 shows 42%; the level is persisted by SaveButton_Click
        /// or by the next ducking-mode change.
        /// </summary>
        private void DuckingLevelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (DuckingLevelLabel != null)
                DuckingLevelLabel.Text = $"{(int)e.NewValue}%";
            MarkSettingsModified();
        }

        /// <summary>
        /// Handles both real tones and the create-new entry. For a parseable tag it first remembers
        /// the tag as the selection to restore, also during loads, and then saves unless a load is
        /// in progress. For the create-new tag it opens the editor and restores the previous
        /// choice.
        /// </summary>
        private void ToneStyleComboBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateEditToneStyleButtonVisibility();
            if (ToneStyleComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                if (Enum.TryParse<ToneStyle>(tag, out var tone))
                {
                    _toneComboBoxPrevTag = tag;
                    if (_isLoadingSettings || _settingsService == null) return;
                    var settings = _settingsService.LoadSettings();
                    settings.ToneStyle = tone;
                    _settingsService.SaveSettings(settings);
                    UpdateWebcamMicHint(settings);
                    _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
                }
                else if (tag == CreateNewStyleTag && !_isLoadingSettings)
                {
                    CreateNewStyle_IfSelected();
                }
            }
        }

        // Встроенные режимы тона (Tag = имя enum) — для них есть редактирование
        private static readonly HashSet<string> EditableToneTags = new(StringComparer.OrdinalIgnoreCase)
        {
            "Neutral", "Readable", "Concise", "Summary", "Theses", "Formal"
        };

        /// <summary>
        /// Tag of the combo entry that opens the new-style editor; it is not a ToneStyle name, so
        /// Enum.TryParse rejects it.
        /// </summary>
        private const string CreateNewStyleTag = "__CREATE_NEW__";
        /// <summary>
        /// Last tag that parsed as a ToneStyle; null until the first such selection.
        /// </summary>
        private string? _toneComboBoxPrevTag;

        /// <summary>
        /// The edit button appears only for tags in EditableToneTags; None, the create-new entry
        /// and any other tag hide it.
        /// </summary>
        private void UpdateEditToneStyleButtonVisibility()
        {
            if (EditToneStyleBtn == null) return;
            var tag = (ToneStyleComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            EditToneStyleBtn.Visibility = (tag != null && EditableToneTags.Contains(tag)) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Maps the selected tone to the lowercase style key passed to the editor, with the item's
        /// text as display name, falling back to that key. Tones without a key, such as None, do
        /// nothing.
        /// </summary>
        private void EditToneStyle_Click(object sender, RoutedEventArgs e)
        {
            var item = ToneStyleComboBox.SelectedItem as ComboBoxItem;
            var tag = item?.Tag as string;
            if (tag == null || !Enum.TryParse<ToneStyle>(tag, out var tone)) return;

            string? styleName = tone switch
            {
                ToneStyle.Neutral => "neutral",
                ToneStyle.Readable => "readable",
                ToneStyle.Concise => "concise",
                ToneStyle.Summary => "summary",
                ToneStyle.Theses => "theses",
                ToneStyle.Formal => "formal",
                _ => null,
            };
            if (styleName == null) return;

            var displayName = (item?.Content as string) ?? styleName;
            (Application.Current as App)?.OpenBuiltinStyleEditor(styleName, displayName);
        }

        /// <summary>
        /// Opens the new-style editor, then puts the combo back on the previous tone; if no item
        /// carries that tag, e.g. _toneComboBoxPrevTag is still null, the first item is selected.
        /// The restored selection raises SelectionChanged again and is saved through the normal
        /// path.
        /// </summary>
        private void CreateNewStyle_IfSelected()
        {
            var tag = (ToneStyleComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (tag != CreateNewStyleTag) return;
            (Application.Current as App)?.OpenNewCustomStyleEditor();
            // восстановить выбор предыдущего стиля, чтобы не сохранять специальное значение как ToneStyle
            foreach (ComboBoxItem it in ToneStyleComboBox.Items)
            {
                if ((it.Tag as string) == _toneComboBoxPrevTag) { ToneStyleComboBox.SelectedItem = it; return; }
            }
            ToneStyleComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Saves a parsed retry count immediately; a missing or non-numeric tag saves nothing but
        /// still marks the settings modified.
        /// </summary>
        private void RetryCountComboBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingSettings) return;
            if (_settingsService == null) return;
            if (RetryCountComboBox.SelectedItem is ComboBoxItem item)
            {
                var retryCountStr = item.Tag as string;
                if (retryCountStr != null && int.TryParse(retryCountStr, out int retryCount))
                {
                    var settings = _settingsService.LoadSettings();
                    settings.TranscriptionRetryCount = retryCount;
                    _settingsService.SaveSettings(settings);
                    _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
                }
            }
            MarkSettingsModified();
        }

        /// <summary>
        /// Saved immediately and also marked modified, like the recognition language.
        /// </summary>
        private void TranslateLanguageCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingSettings) return;
            if (_settingsService == null) return;
            if (TranslateLanguageCombo.SelectedItem is ComboBoxItem item)
            {
                var translateLanguage = item.Tag as string;
                if (translateLanguage != null)
                {
                    var settings = _settingsService.LoadSettings();
                    settings.TranslateLanguage = translateLanguage;
                    _settingsService.SaveSettings(settings);
                    _ = Task.Run(async () => await SyncService.Instance.PushSettingsAsync());
                }
            }
            MarkSettingsModified();
        }

        /// <summary>
        /// The label shows the slider value truncated, e.g. 42.7 shows 42%; the null check covers
        /// events raised before the label exists. The volume itself is persisted by
        /// SaveButton_Click.
        /// </summary>
        private void SoundVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (SoundVolumeLabel == null) return;
            SoundVolumeLabel.Text = $"{(int)e.NewValue}%";
            MarkSettingsModified();
        }

        /// <summary>
        /// Opens the account page, asking for sign-in first; if the login dialog closes without
        /// authentication, nothing changes.
        /// </summary>
        private void AccountMiniCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (!AuthService.Instance.IsAuthenticated)
            {
                var login = new LoginWindow { Owner = this };
                login.ShowDialog();
                if (!AuthService.Instance.IsAuthenticated)
                    return;
            }

            HideAllSections();
            if (AccountSection != null)
                AccountSection.Visibility = Visibility.Visible;
            NavHome.IsChecked = false;
            NavHistory.IsChecked = false;
            NavClipboard.IsChecked = false;
            NavFiles.IsChecked = false;
            NavProducts.IsChecked = false;
            NavDictionary.IsChecked = false;
            NavTextExpansion.IsChecked = false;
        }

        /// <summary>
        /// Label priority: email, then display name, then the localized resource, then the built-in
        /// fallback.
        /// </summary>
        private string SignedInLabel(User user)
        {
            if (!string.IsNullOrWhiteSpace(user.Email))
                return user.Email;
            if (!string.IsNullOrWhiteSpace(user.DisplayName))
                return user.DisplayName;
            return TryFindResource("Account_SignedIn") as string ?? "Аккаунт MIVEVIA";
        }

        /// <summary>
        /// First non-space character of the email, or of the display name when the email is blank,
        /// upper-cased, e.g. leading spaces before k give K; V when both are blank.
        /// </summary>
        private static string AvatarLetter(User user)
        {
            var src = !string.IsNullOrWhiteSpace(user.Email) ? user.Email : user.DisplayName;
            if (!string.IsNullOrWhiteSpace(src))
                return src.TrimStart()[0].ToString().ToUpper();
            return "V";
        }

        private string NotSignedInLabel()
        {
            return TryFindResource("Account_NotSignedIn") as string ?? "Не авторизован";
        }

        /// <summary>
        /// Fills both account displays, the sidebar card and the account page fields. Signed-out
        /// users see guest placeholders. It ends by refreshing the home screen, whose texts depend
        /// on sign-in state.
        /// </summary>
        private void LoadAccountInfo()
        {
            var auth = AuthService.Instance;
            if (auth.IsAuthenticated && auth.CurrentUser != null)
            {
                var user = auth.CurrentUser;
                var label = SignedInLabel(user);
                UserEmail.Text = label;
                UserInitial.Text = AvatarLetter(user);
                // The two badges map unknown plans differently: Start on the card, Free on the
                // account page.
                PlanBadge.Text = user.Plan switch { "premium" => "Premium", "pro" => "Pro", _ => "Start" };

                AccountEmailShort.Text = label;
                AccountInitial.Text = AvatarLetter(user);
                AccountBadge.Text = user.Plan switch { "pro" => "Pro", "premium" => "Premium", _ => "Free" };

                // The pro and premium plans show an unlimited label; every other plan shows weekly
                // words used against the limit.
                if (user.Plan == "pro" || user.Plan == "premium")
                {
                    UsageText.Text = (string)FindResource("Account_Unlimited") ?? "Unlimited";
                }
                else
                {
                    var wordsLabel = (string)FindResource("Account_WordsThisWeek") ?? "words this week";
                    // Limits outside 0 to 999999 are shown as ∞, e.g. -1 or 1000000; a limit of 0
                    // is shown as 0.
                    var limitStr = user.WeeklyWordsLimit >= 0 && user.WeeklyWordsLimit < 1000000
                        ? user.WeeklyWordsLimit.ToString() : "∞";
                    UsageText.Text = $"{user.WeeklyWordsUsed} / {limitStr} {wordsLabel}";
                }
            }
            else
            {
                UserEmail.Text = (string)FindResource("Account_NotSignedIn") ?? "Not signed in";
                UserInitial.Text = "?";
                PlanBadge.Text = (string)FindResource("Account_Guest") ?? "Guest";
                UsageText.Text = (string)FindResource("Account_SignInToTrack") ?? "Sign in to track your usage";

                AccountEmailShort.Text = NotSignedInLabel();
                AccountInitial.Text = "?";
                AccountBadge.Text = "";
            }

            UpdateHomeUi();
        }

        /// <summary>
        /// Updates the home texts from the push-to-talk hotkey and the sign-in state; signed-out
        /// users get a sign-in prompt and the login button. The resources use {0} for the hotkey,
        /// e.g. Hold {0} to record with Ctrl+Space gives Hold Ctrl+Space to record. Any exception
        /// is swallowed.
        /// </summary>
        private void UpdateHomeUi()
        {
            try
            {
                var settings = _settingsService.LoadSettings();
                var hotkey = FormatHotkey(settings.PushToTalkKey, settings.PushToTalkModifiers);

                if (AuthService.Instance.IsAuthenticated)
                {
                    HomeReadyText.Text = TryFindResource("Home_Ready") as string ?? "Готов к записи";
                    HomeHintText.Text = string.Format(TryFindResource("Home_HoldToRecord") as string ?? "Удерживайте {0} для записи", hotkey);
                }
                else
                {
                    HomeReadyText.Text = TryFindResource("Account_NotSignedIn") as string ?? "Требуется вход";
                    HomeHintText.Text = TryFindResource("Home_NeedAuth") as string ?? "Войдите в аккаунт, чтобы начать запись";
                }

                var step1Fmt = TryFindResource("Home_Step1") as string ?? "Нажмите и удерживайте {0}";
                HomeStep1Text.Text = string.Format(step1Fmt, hotkey);

                HomeLoginButton.Visibility = AuthService.Instance.IsAuthenticated ? Visibility.Collapsed : Visibility.Visible;
            }
            catch { /* визуалка не должна ломать логику */ }
        }

        /// <summary>
        /// Shows the login dialog only when needed; account info is refreshed in both cases.
        /// </summary>
        private void HomeLogin_Click(object sender, RoutedEventArgs e)
        {
            if (!AuthService.Instance.IsAuthenticated)
            {
                var login = new LoginWindow { Owner = this };
                login.ShowDialog();
            }
            LoadAccountInfo();
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the raising thread until the account refresh has run on the UI
        /// thread.
        /// </summary>
        private void OnAuthStateChanged()
        {
            Dispatcher.Invoke(() => LoadAccountInfo());
        }

        /// <summary>
        /// Pulled settings are written into the controls on the UI thread through LoadSettingsToUI,
        /// under its loading guard, so those writes are not saved or pushed back.
        /// </summary>
        private void OnSettingsPulled()
        {
            Dispatcher.Invoke(() =>
            {
                var settings = _settingsService.LoadSettings();
                LoadSettingsToUI(settings);
            });
        }

        /// <summary>
        /// Returns if any login window is already visible, so several triggers do not stack
        /// dialogs; otherwise shows one modally and refreshes account info after it closes.
        /// </summary>
        public void ShowLoginWindow()
        {
            if (Application.Current?.Windows.OfType<LoginWindow>().Any(w => w.IsVisible) == true)
                return;
            var login = new LoginWindow { Owner = this };
            login.ShowDialog();
            LoadAccountInfo();
        }

        /// <summary>
        /// After a confirmed logout, account info switches to the signed-out state before the login
        /// dialog opens.
        /// </summary>
        private void SignOut_Click(object sender, RoutedEventArgs e)
        {
            if (CustomDialog.ShowConfirm(this, "Выход", "Вы уверены, что хотите выйти из аккаунта?", "Выйти", "Отмена"))
            {
                AuthService.Instance.Logout();
                LoadAccountInfo();
                var login = new LoginWindow { Owner = this };
                login.ShowDialog();
            }
        }

        /// <summary>
        /// Raised with a retry-queue id when the user asks to retry a failed transcription;
        /// subscribers perform the retry itself.
        /// </summary>
        public event Action<string>? RetryRequested;

        /// <summary>
        /// Builds display rows from the retry queue: an empty error gets a generic message, dates
        /// go through FormatRelativeDate, and durations are rounded to whole seconds, e.g. 12.6
        /// shows as 13. The section is hidden when the queue is empty.
        /// </summary>
        private void LoadFailedTranscriptions()
        {
            var queue = RetryQueueService.Instance.GetQueue();
            var displayItems = queue.Select(q => new FailedTranscriptionDisplay
            {
                Id = q.Id,
                FormattedError = string.IsNullOrWhiteSpace(q.LastError) ? "Ошибка распознавания" : q.LastError,
                FormattedDate = FormatRelativeDate(q.CreatedAt),
                FormattedDuration = $"{q.DurationSeconds:F0} сек",
                AttemptCount = q.AttemptCount
            }).ToList();

            FailedTranscriptionsList.ItemsSource = displayItems;

            if (displayItems.Count > 0)
            {
                FailedCountText.Text = $"Не удалось распознать ({displayItems.Count})";
                FailedTranscriptionsSection.Visibility = Visibility.Visible;
            }
            else
            {
                FailedTranscriptionsSection.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Flat display model for the failed list; every text field is preformatted.
        /// </summary>
        private class FailedTranscriptionDisplay
        {
            public string Id { get; set; } = "";
            public string FormattedError { get; set; } = "";
            public string FormattedDate { get; set; } = "";
            public string FormattedDuration { get; set; } = "";
            public int AttemptCount { get; set; }
        }

        /// <summary>
        /// Captured hotkey kept in an input box's Tag until SaveButton_Click reads it.
        /// </summary>
        private class HotkeyData
        {
            public Key Key { get; set; }
            public ModifierKeys Modifiers { get; set; }
        }

        /// <summary>
        /// Today and yesterday, by local calendar date, get a word prefix with HH:mm; anything
        /// else, including future dates, uses dd.MM.yyyy HH:mm.
        /// </summary>
        private static string FormatRelativeDate(DateTime date)
        {
            var today = DateTime.Today;
            if (date.Date == today) return $"Сегодня {date:HH:mm}";
            if (date.Date == today.AddDays(-1)) return $"Вчера {date:HH:mm}";
            return date.ToString("dd.MM.yyyy HH:mm");
        }

        /// <summary>
        /// The retry is requested through the event, and the list is reread right away.
        /// </summary>
        private void RetryFailed_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string id)
            {
                RetryRequested?.Invoke(id);
                LoadFailedTranscriptions();
            }
        }

        /// <summary>
        /// Removes the entry from the retry queue and redraws the list.
        /// </summary>
        private void DeleteFailed_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string id)
            {
                RetryQueueService.Instance.RemoveFromQueue(id);
                LoadFailedTranscriptions();
            }
        }

        /// <summary>
        /// Rebuilds the whole history view. In-progress items, saved history and retry-queue
        /// entries are concatenated, sorted by date group and then newest first, and only the first
        /// page goes into the bound collection. The grouping and sort set on the view match
        /// _sortedHistory's order, so pages appear in place.
        /// </summary>
        private void LoadHistory()
        {
            // The separate failed panel is hidden because failed entries are listed inline in the
            // history.
            FailedTranscriptionsSection.Visibility = Visibility.Collapsed;
            
            _allHistory = _settingsService.LoadHistory();
            
            var retryQueue = RetryQueueService.Instance.GetQueue();
            // Queue entries become HistoryItems with empty text and IsFailed set, keeping the id
            // so delete and retry can reach the queue entry.
            var failedItems = retryQueue.Select(f => new HistoryItem
            {
                Id = f.Id,
                Text = "",
                CreatedAt = f.CreatedAt,
                IsFailed = true,
                ErrorMessage = f.LastError,
                DurationSeconds = f.DurationSeconds,
                AttemptCount = f.AttemptCount,
                FailedAudioFileName = f.AudioFileName
            }).ToList();

            var processingItems = _settingsService.GetProcessingItems();
            var combined = processingItems.Concat(_allHistory).Concat(failedItems).ToList();
            // The refresh timer runs only while at least one item is being processed.
            if (processingItems.Count > 0)
                StartProcessingRefreshTimer();
            else
                StopProcessingRefreshTimer();
            
            // Paging restarts from zero; previously loaded pages are dropped.
            _displayedHistory.Clear();
            _historyLoadedCount = 0;

            _sortedHistory = combined
                .OrderBy(h => h.DateGroupSortKey)
                .ThenByDescending(h => h.CreatedAt)
                .ToList();
            
            LoadMoreHistoryItems(HistoryPageSize);
            
            // GetDefaultView returns the same view for this collection each time, so the
            // descriptions are cleared before being added again.
            var view = CollectionViewSource.GetDefaultView(_displayedHistory);
            view.GroupDescriptions.Clear();
            view.GroupDescriptions.Add(new PropertyGroupDescription("DateGroup"));
            
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription("DateGroupSortKey", ListSortDirection.Ascending));
            view.SortDescriptions.Add(new SortDescription("CreatedAt", ListSortDirection.Descending));
            
            HistoryListBox.ItemsSource = view;
            UpdateHistoryEmptyState();
        }

        /// <summary>
        /// Non-null only while processing items exist; it reloads history every 2 seconds.
        /// </summary>
        private DispatcherTimer _processingRefreshTimer;

        /// <summary>
        /// Keeps an already running timer instead of creating a second one.
        /// </summary>
        private void StartProcessingRefreshTimer()
        {
            if (_processingRefreshTimer != null) return;
            _processingRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _processingRefreshTimer.Tick += (s, e) =>
            {
                // Ticks while History is hidden do nothing, but the timer keeps running until a
                // reload finds no processing items.
                if (HistorySection.Visibility == Visibility.Visible)
                    LoadHistory();
            };
            _processingRefreshTimer.Start();
        }

        private void StopProcessingRefreshTimer()
        {
            _processingRefreshTimer?.Stop();
            _processingRefreshTimer = null;
        }

        /// <summary>
        /// Copies up to count items from _sortedHistory starting at _historyLoadedCount, advancing
        /// the counter per item. E.g. with 45 items and pages of 20, three calls add 20, 20 and 5,
        /// and a fourth returns at once.
        /// </summary>
        private void LoadMoreHistoryItems(int count)
        {
            if (_isLoadingMoreHistory || _historyLoadedCount >= _sortedHistory.Count)
                return;
                
            _isLoadingMoreHistory = true;
            
            var itemsToAdd = _sortedHistory
                .Skip(_historyLoadedCount)
                .Take(count)
                .ToList();
            
            foreach (var item in itemsToAdd)
            {
                _displayedHistory.Add(item);
                _historyLoadedCount++;
            }
            
            _isLoadingMoreHistory = false;
        }

        /// <summary>
        /// Loads the next page once the offset reaches the extent minus 1.2 viewports, i.e. within
        /// a fifth of a viewport of the bottom: extent 2000 and viewport 500 give a threshold of
        /// 1400, with 1500 as the largest offset. An offset of 0 never triggers, so a list that
        /// does not scroll stays at its first page.
        /// </summary>
        private void HistoryListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalOffset > 0
                && e.VerticalOffset >= e.ExtentHeight - e.ViewportHeight * 1.2
                && _historyLoadedCount < _sortedHistory.Count)
            {
                LoadMoreHistoryItems(HistoryPageSize);
            }
        }

        /// <summary>
        /// Shows either the empty placeholder or the list, never both.
        /// </summary>
        private void UpdateHistoryEmptyState()
        {
            var hasItems = _displayedHistory.Count > 0;
            HistoryEmptyState.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            HistoryListBox.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Filters saved history by a lower-cased substring and pages the result like LoadHistory;
        /// clearing the search reloads the full history instead.
        /// </summary>
        private void HistorySearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var searchText = HistorySearchBox.Text.ToLower();
            if (string.IsNullOrWhiteSpace(searchText)) { LoadHistory(); return; } // поиск очищен — полный список, с ошибками и записями в обработке
            _displayedHistory.Clear();
            _historyLoadedCount = 0;
            
            // Only _allHistory is searched, so processing and failed entries never match.
            var filtered = _allHistory.Where(h => h.Text.ToLower().Contains(searchText));
            
            _sortedHistory = filtered
                .OrderBy(h => h.DateGroupSortKey)
                .ThenByDescending(h => h.CreatedAt)
                .ToList();
            
            LoadMoreHistoryItems(HistoryPageSize);
            // Refresh reapplies the grouping and sorting already set on the view by LoadHistory.
            CollectionViewSource.GetDefaultView(_displayedHistory).Refresh();
            UpdateHistoryEmptyState();
        }

        /// <summary>
        /// Ignored in select mode and for failed items. A double click opens the text in the
        /// processor; because the first click of a double click arrives with ClickCount 1, it still
        /// toggles the text before the processor opens.
        /// </summary>
        private void HistoryItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isSelectMode) return;
            if (sender is Border border && border.DataContext is HistoryItem item && !item.IsFailed)
            {
                if (e.ClickCount == 2) { (Application.Current as App)?.OpenTextProcessor(item.Text); return; }
                ToggleAccordion(border, "HistoryItemText", ref _expandedHistoryText);
            }
        }

        private void ClipboardItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                ToggleAccordion(border, "ClipboardItemText", ref _expandedClipboardText);
            }
        }

        /// <summary>
        /// Each list keeps at most one expanded text element; ToggleAccordion receives the field by
        /// ref and updates it.
        /// </summary>
        private FrameworkElement _expandedHistoryText;
        private FrameworkElement _expandedClipboardText;

        /// <summary>
        /// Finds the named element inside the clicked item. Clicking the expanded one shrinks it
        /// back to 60 px; clicking another shrinks the previous one and lifts the new one's height
        /// limit. Nothing happens if no element with that name is found.
        /// </summary>
        private static void ToggleAccordion(DependencyObject container, string textElementName, ref FrameworkElement expanded)
        {
            var textBlock = FindVisualChildren<FrameworkElement>(container)
                .FirstOrDefault(el => el.Name == textElementName);
            if (textBlock == null) return;

            if (expanded == textBlock)
            {
                textBlock.MaxHeight = 60;
                expanded = null;
            }
            else
            {
                if (expanded != null) expanded.MaxHeight = 60;
                textBlock.MaxHeight = double.PositiveInfinity;
                expanded = textBlock;
            }
        }

        // ---------------- Буфер обмена ----------------
        private ClipboardHistoryService ClipboardHistory => (Application.Current as App)?.ClipboardHistory;

        /// <summary>
        /// Select mode for the clipboard list; the selection is kept on each ClipboardEntry's
        /// IsSelected.
        /// </summary>
        private bool _isClipboardSelectMode;
        /// <summary>
        /// The filtered list currently bound to ClipboardListBox; select-all and the counts act
        /// only on it.
        /// </summary>
        private List<ClipboardEntry> _displayedClipboard = new();

        /// <summary>
        /// Shows only successful entries whose source is Transcription, filtered by the trimmed
        /// search text, case-insensitively. Clearing ItemsSource before assigning the new list
        /// forces the item containers to be rebuilt, so the expanded-item reference is reset as
        /// well.
        /// </summary>
        private void LoadClipboardHistory()
        {
            var all = ClipboardHistory?.History?.Where(c => c.Source == ClipboardSource.Transcription && !c.IsFailed).ToList() ?? new List<ClipboardEntry>();
            var query = ClipboardSearchBox?.Text?.Trim() ?? "";
            var filtered = query.Length == 0
                ? all
                : all.Where(c => c.Text.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

            _displayedClipboard = filtered;
            _expandedClipboardText = null;

            ClipboardListBox.ItemsSource = null;
            ClipboardListBox.ItemsSource = filtered;
            ClipboardEmptyState.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Typing while in select mode leaves select mode instead; leaving it reloads the list with
        /// the current search text anyway.
        /// </summary>
        private void ClipboardSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isClipboardSelectMode)
            {
                ExitClipboardSelectMode();
                return;
            }
            LoadClipboardHistory();
        }

        private void ToggleClipboardSelectMode_Click(object sender, RoutedEventArgs e)
        {
            if (_isClipboardSelectMode) ExitClipboardSelectMode();
            else EnterClipboardSelectMode();
        }

        /// <summary>
        /// Switches the button to its done label, shows the action bar and tags the list with
        /// select.
        /// </summary>
        private void EnterClipboardSelectMode()
        {
            _isClipboardSelectMode = true;
            ClipboardSelectModeButton.Content = "Готово";
            ClipboardSelectionActionBar.Visibility = Visibility.Visible;
            ClipboardListBox.Tag = "select";
            UpdateClipboardSelectionUI();
        }

        /// <summary>
        /// Clears IsSelected on every clipboard history entry, not only the displayed ones, then
        /// reloads the list and the counters.
        /// </summary>
        private void ExitClipboardSelectMode()
        {
            _isClipboardSelectMode = false;
            ClipboardSelectModeButton.Content = "Выбрать";
            ClipboardSelectionActionBar.Visibility = Visibility.Collapsed;
            ClipboardSelectAllCheckBox.IsChecked = false;
            ClipboardListBox.Tag = null;

            foreach (var c in ClipboardHistory?.History ?? new List<ClipboardEntry>())
                c.IsSelected = false;

            LoadClipboardHistory();
            UpdateClipboardSelectionUI();
        }

        private void CancelClipboardSelectMode_Click(object sender, RoutedEventArgs e)
        {
            ExitClipboardSelectMode();
        }

        /// <summary>
        /// Checkbox events outside select mode are ignored.
        /// </summary>
        private void ClipboardItemCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isClipboardSelectMode) return;
            UpdateClipboardSelectionUI();
        }

        private void ClipboardSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isClipboardSelectMode) return;
            SetAllClipboardSelected(true);
        }

        private void ClipboardSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_isClipboardSelectMode) return;
            SetAllClipboardSelected(false);
        }

        /// <summary>
        /// Marks only the displayed entries, then rebinds so the item checkboxes show the new
        /// state.
        /// </summary>
        private void SetAllClipboardSelected(bool selected)
        {
            foreach (var c in _displayedClipboard)
                c.IsSelected = selected;

            ClipboardListBox.ItemsSource = null;
            ClipboardListBox.ItemsSource = _displayedClipboard;
            UpdateClipboardSelectionUI();
        }

        private void UpdateClipboardSelectionUI()
        {
            var count = _displayedClipboard.Count(c => c.IsSelected);
            ClipboardSelectionCountText.Text = $"{count} выбрано";
            ClipboardDeleteSelectedButton.IsEnabled = count > 0;
            ClipboardDeleteSelectedButton.Content = count > 0 ? $"Удалить выбранные ({count})" : "Удалить выбранные";
        }

        /// <summary>
        /// Deletes only selected entries that are currently displayed, after confirmation, then
        /// leaves select mode, which also reloads the list.
        /// </summary>
        private void DeleteSelectedClipboard_Click(object sender, RoutedEventArgs e)
        {
            var toDelete = _displayedClipboard.Where(c => c.IsSelected).ToList();
            if (toDelete.Count == 0) return;

            var confirm = CustomDialog.ShowConfirm(
                this,
                "Удалить записи",
                $"Удалить {toDelete.Count} выбранных записей из истории буфера?",
                "Удалить", "Отмена");
            if (!confirm) return;

            ClipboardHistory?.Remove(toDelete);
            ExitClipboardSelectMode();
        }

        /// <summary>
        /// Checking the nav item runs NavItem_Checked, which shows and loads the section; if it is
        /// already checked, no event is raised and nothing reloads.
        /// </summary>
        public void ShowClipboardSection()
        {
            NavClipboard.IsChecked = true;
        }

        public void ShowHistorySection()
        {
            NavHistory.IsChecked = true;
        }

        /// <summary>
        /// The button's Tag holds the entry text to copy.
        /// </summary>
        private void CopyClipboardItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string text)
            {
                ClipboardHistory?.SetClipboard(text);
                ShowCopiedFeedback(btn);
            }
        }

        /// <summary>
        /// The entry comes from the button's DataContext, and the list is reloaded after removal.
        /// </summary>
        private void DeleteClipboardItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ClipboardEntry entry)
            {
                ClipboardHistory?.Remove(new[] { entry });
                LoadClipboardHistory();
            }
        }

        private void ClearClipboardHistory_Click(object sender, RoutedEventArgs e)
        {
            var confirm = CustomDialog.ShowConfirm(
                this,
                "Очистить историю",
                "Очистить историю буфера обмена?",
                "Очистить", "Отмена");

            if (confirm)
            {
                ClipboardHistory?.Clear();
                LoadClipboardHistory();
            }
        }

        /// <summary>
        /// Opens the link with the system's default handler through the shell.
        /// </summary>
        private void OpenV2Bot_Click(object sender, RoutedEventArgs e)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "https://bot.example/?utm_source=app&utm_medium=app&utm_campaign=our_products",
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        // ==================== ТРАНСКРИБАЦИЯ ФАЙЛОВ ====================

        private FileTranscriptionService? _fileTranscriptionService;
        /// <summary>
        /// Polls file jobs every 3 seconds while any job is active; null otherwise.
        /// </summary>
        private DispatcherTimer? _filesPollTimer;
        /// <summary>
        /// Last limits received; null until fetched, and meanwhile the hint shows a 100 MB default.
        /// </summary>
        private FileTranscriptionService.FileLimits? _filesLimits;

        private const string FileItemExpandedElementName = "FileItemText";
        /// <summary>
        /// At most one expanded file result at a time.
        /// </summary>
        private FrameworkElement? _expandedFileText;

        /// <summary>
        /// Created on first use and reused afterwards.
        /// </summary>
        private FileTranscriptionService FileService =>
            _fileTranscriptionService ??= new FileTranscriptionService(AuthService.Instance);

        /// <summary>
        /// Shows the Files nav item only for signed-in users, and hides it again if the server
        /// reports the feature disabled. Limits are requested up to three times with 2.5 seconds
        /// between attempts, so at most two waits; if all fail, the item stays visible with the
        /// default hint. Any exception leaves the tab as it was at that point.
        /// </summary>
        public async Task RefreshFilesFeatureVisibilityAsync()
        {
            try
            {
                if (!AuthService.Instance.IsAuthenticated)
                {
                    NavFiles.Visibility = Visibility.Collapsed;
                    return;
                }

                NavFiles.Visibility = Visibility.Visible;
                UpdateFilesHint();

                FileTranscriptionService.FileLimits? limits = null;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    limits = await FileService.GetLimitsAsync();
                    if (limits != null) break;
                    if (attempt < 2) await Task.Delay(2500);
                }

                if (limits != null)
                {
                    _filesLimits = limits;
                    NavFiles.Visibility = limits.FeatureEnabled ? Visibility.Visible : Visibility.Collapsed;
                    UpdateFilesHint();
                }
            }
            catch { /* вкладка — опционально */ }
        }

        /// <summary>
        /// Builds the hint under the select button and enables the button only when an upload can
        /// proceed: the service must be available and, when a daily limit is set, minutes must
        /// remain. E.g. a 60-minute limit with 0 remaining disables the button and shows the
        /// exhausted line; a limit of 0 means no daily quota line at all.
        /// </summary>
        private void UpdateFilesHint()
        {
            var hintFmt = TryFindResource("Files_HintFmt") as string ?? "Аудио или видео до {0} МБ: mp3, wav, m4a, mp4, ogg, flac и др.";
            var limits = _filesLimits;
            if (limits == null)
            {
                FilesHintText.Text = string.Format(hintFmt, 100);
                FilesSelectButton.IsEnabled = true;
                return;
            }

            var sizeLine = string.Format(hintFmt, limits.MaxFileSizeMb);
            if (!limits.ServiceAvailable)
            {
                var unavailable = TryFindResource("Files_ServiceUnavailable") as string ?? "Сервис распознавания файлов временно недоступен — попробуйте позже.";
                FilesHintText.Text = sizeLine + "\n" + unavailable;
                FilesSelectButton.IsEnabled = false;
                return;
            }

            if (limits.DailyMinutesLimit > 0)
            {
                if (limits.DailyMinutesRemaining <= 0)
                {
                    var exhaustedFmt = TryFindResource("Files_DailyExhaustedFmt") as string
                        ?? "Суточный лимит ({0} мин) исчерпан — обновится в 03:00 МСК (00:00 UTC).";
                    FilesHintText.Text = sizeLine + "\n" + string.Format(exhaustedFmt, limits.DailyMinutesLimit);
                    FilesSelectButton.IsEnabled = false;
                }
                else
                {
                    var remainFmt = TryFindResource("Files_DailyQuotaFmt") as string
                        ?? "До {0} мин аудио в сутки • Сегодня осталось: {1} мин (сброс в 03:00 МСК / 00:00 UTC)";
                    FilesHintText.Text = sizeLine + "\n" + string.Format(remainFmt,
                        limits.DailyMinutesLimit, limits.DailyMinutesRemaining);
                    FilesSelectButton.IsEnabled = true;
                }
            }
            else
            {
                FilesHintText.Text = sizeLine;
                FilesSelectButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Refreshes limits and then the job list; when the job request fails, the old list stays.
        /// Status text is set on each job before binding, and polling runs only while some job is
        /// active.
        /// </summary>
        private async Task LoadFilesJobsAsync()
        {
            var limitsFresh = await FileService.GetLimitsAsync();
            if (limitsFresh != null)
            {
                _filesLimits = limitsFresh;
                UpdateFilesHint();
            }

            var jobs = await FileService.GetJobsAsync();
            if (jobs == null) return;

            foreach (var job in jobs)
                job.DisplayStatus = FormatFileJobStatus(job);

            _expandedFileText = null;
            FilesJobsList.ItemsSource = jobs;
            FilesEmptyState.Visibility = jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (jobs.Any(j => j.IsActive))
                StartFilesPolling();
            else
                StopFilesPolling();
        }

        /// <summary>
        /// Unknown statuses are shown as errors; processing appends the progress, e.g. Processing
        /// 40%.
        /// </summary>
        private string FormatFileJobStatus(FileTranscriptionService.FileJob job)
        {
            return job.Status switch
            {
                "queued" => TryFindResource("Files_StatusQueued") as string ?? "В очереди...",
                "processing" => $"{(TryFindResource("Files_StatusProcessing") as string ?? "Обработка")} {job.Progress}%",
                "done" => TryFindResource("Files_StatusDone") as string ?? "Готово",
                _ => TryFindResource("Files_StatusError") as string ?? "Ошибка"
            };
        }

        /// <summary>
        /// Picks a media file and uploads it. Non-video files over the size limit are rejected
        /// before any work. For video, audio bytes from AudioProcessor.ExtractOpusFromMediaFile are
        /// produced on a worker thread and written to a temporary .ogg file; if that yields
        /// nothing, the original video is uploaded when it fits the limit. The button stays
        /// disabled for the whole flow and is restored in finally, where the temp file is also
        /// deleted.
        /// </summary>
        private async void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Аудио и видео|*.mp3;*.wav;*.m4a;*.mp4;*.aac;*.ogg;*.opus;*.flac;*.webm;*.wma;*.amr;*.mka;*.mkv;*.mov|Все файлы|*.*"
            };

            if (dlg.ShowDialog() != true) return;

            var ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant();
            // Only these four extensions count as video; every other file goes through the size
            // check below.
            var isVideo = ext is ".mp4" or ".mov" or ".mkv" or ".webm";
            var maxMb = _filesLimits?.MaxFileSizeMb ?? 100;
            if (!isVideo)
            {
                var fi = new FileInfo(dlg.FileName);
                // The limit in bytes, e.g. 100 MB is 104857600; the 1024L operands keep the
                // product in long.
                if (fi.Length > maxMb * 1024L * 1024L)
                {
                    CustomDialog.ShowInfo(this, "Файл слишком большой",
                        $"Максимальный размер файла — {maxMb} МБ.", "OK");
                    return;
                }
            }

            FilesSelectButton.IsEnabled = false;
            var originalLabel = FilesSelectButton.Content;
            string? tempOggPath = null;

            try
            {
                var sourcePath = dlg.FileName;
                var displayFileName = (string?)null;

                if (isVideo)
                {
                    var extractingText = TryFindResource("Files_ExtractingAudio") as string ?? "Извлекаем звук из видео...";
                    FilesSelectButton.Content = extractingText;

                    // A Progress created on the UI thread posts its reports back to that thread,
                    // so the worker can update the button text.
                    IProgress<double> progress = new Progress<double>(p =>
                    {
                        FilesSelectButton.Content = $"{extractingText} {p:F0}%";
                    });

                    var oggBytes = await Task.Run(() => AudioProcessor.ExtractOpusFromMediaFile(dlg.FileName, p => progress.Report(p)));

                    if (oggBytes != null && oggBytes.Length > 0)
                    {
                        // A random GUID file name under the temp folder keeps uploads from
                        // clashing.
                        tempOggPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.ogg");
                        await File.WriteAllBytesAsync(tempOggPath, oggBytes);
                        sourcePath = tempOggPath;
                        // displayFileName carries the original video name alongside the temporary
                        // path.
                        displayFileName = Path.GetFileName(dlg.FileName);
                    }
                    else
                    {
                        var originalFi = new FileInfo(dlg.FileName);
                        if (originalFi.Length > maxMb * 1024L * 1024L)
                        {
                            CustomDialog.ShowInfo(this, "Не удалось обработать видео",
                                $"Не получилось извлечь звук из видео локально, а сам файл больше {maxMb} МБ.", "OK");
                            return;
                        }
                    }
                }

                FilesSelectButton.Content = TryFindResource("Files_Uploading") as string ?? "Загрузка файла...";

                var settings = _settingsService.LoadSettings();
                // The stored recognition language is converted to the code that the file service
                // takes.
                var language = FileTranscriptionService.MapLanguageToCode(settings.RecognitionLanguage);

                var (job, error) = await FileService.UploadAsync(sourcePath, language, displayFileName);

                // A failed upload shows the service error, but the job list is still reloaded.
                if (job == null)
                    CustomDialog.ShowInfo(this, "Ошибка", error ?? "Не удалось загрузить файл", "OK");

                await LoadFilesJobsAsync();
            }
            finally
            {
                FilesSelectButton.Content = originalLabel;
                FilesSelectButton.IsEnabled = true;
                // Recomputed because re-enabling the button above ignores quota and availability.
                UpdateFilesHint();

                if (tempOggPath != null)
                {
                    try { File.Delete(tempOggPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Keeps an existing timer. Ticks reload only while the Files section is visible, and
        /// LoadFilesJobsAsync stops the timer once no job remains active.
        /// </summary>
        private void StartFilesPolling()
        {
            if (_filesPollTimer != null) return;

            _filesPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _filesPollTimer.Tick += async (s, e) =>
            {
                if (FilesSection.Visibility == Visibility.Visible)
                    await LoadFilesJobsAsync();
            };
            _filesPollTimer.Start();
        }

        private void StopFilesPolling()
        {
            _filesPollTimer?.Stop();
            _filesPollTimer = null;
        }

        /// <summary>
        /// Only finished or failed jobs expand.
        /// </summary>
        private void FileItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is FileTranscriptionService.FileJob job)
            {
                if (job.IsDone || job.IsError)
                    ToggleAccordion(border, FileItemExpandedElementName, ref _expandedFileText);
            }
        }

        /// <summary>
        /// Copies the job text; the check mark feedback appears only when the copy succeeds.
        /// </summary>
        private void FileItemCopy_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string text && !string.IsNullOrEmpty(text))
            {
                if (TryCopyText(text))
                    ShowCopiedFeedback(btn);
            }
        }

        /// <summary>
        /// Same copy flow for a history entry, with text taken from the button's Tag.
        /// </summary>
        private void CopyHistoryItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string text)
            {
                if (TryCopyText(text))
                    ShowCopiedFeedback(btn);
            }
        }

        private void PostProcessHistoryItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string text && !string.IsNullOrEmpty(text))
                (Application.Current as App)?.OpenTextProcessor(text);
        }

        /// <summary>
        /// Returns false and tells the user when the clipboard copy fails.
        /// </summary>
        private bool TryCopyText(string text)
        {
            if (ClipboardCopyService.TryCopyText(text))
                return true;

            CustomDialog.ShowInfo(this, "Не удалось скопировать",
                "Буфер обмена сейчас недоступен. Попробуйте скопировать ещё раз.", "OK");
            return false;
        }

        /// <summary>
        /// Replaces the button content with a green check mark for 1.2 seconds, then restores the
        /// saved content; each call uses its own timer, stopped after its first tick.
        /// </summary>
        private void ShowCopiedFeedback(Button button)
        {
            var original = button.Content;
            button.Content = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M9,16.17L4.83,12l-1.42,1.41L9,19L21,7l-1.41-1.41z"),
                Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            timer.Tick += (s, args) =>
            {
                button.Content = original;
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Requests the retry, then queues a history reload at Background priority so it runs after
        /// the current click handling.
        /// </summary>
        private void RetryHistoryItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string queueId)
            {
                RetryRequested?.Invoke(queueId);
                Dispatcher.BeginInvoke(new Action(() => LoadHistory()), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Clicking an error message copies its full text.
        /// </summary>
        private void ErrorText_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBlock tb && tb.Tag is string errorText)
            {
                TryCopyText(errorText);
            }
        }

        /// <summary>
        /// Deletes one entry after confirmation. A bound HistoryItem is removed from the three
        /// in-memory lists and from storage, and from the retry queue when it is a failed item. A
        /// button with only a string Tag is treated as a retry-queue id and leads to a full reload.
        /// </summary>
        private void DeleteHistoryItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                if (btn.DataContext is HistoryItem item)
                {
                    var confirm = CustomDialog.ShowConfirm(
                        this,
                        "Удалить запись",
                        "Удалить эту запись из истории?",
                        "Удалить", "Отмена");
                    
                    if (confirm)
                    {
                        _displayedHistory.Remove(item);
                        if (_sortedHistory.Remove(item)) _historyLoadedCount--; // следующая страница не пропустит запись
                        _allHistory.Remove(item);
                        _settingsService.DeleteFromHistory(item.Id);

                        if (item.IsFailed && !string.IsNullOrEmpty(item.Id))
                        {
                            RetryQueueService.Instance.RemoveFromQueue(item.Id);
                        }

                        UpdateHistoryEmptyState();
                    }
                }
                else if (btn.Tag is string queueId)
                {
                    var confirm = CustomDialog.ShowConfirm(
                        this,
                        "Удалить запись",
                        "Удалить эту запись из истории?",
                        "Удалить", "Отмена");
                    
                    if (confirm)
                    {
                        RetryQueueService.Instance.RemoveFromQueue(queueId);
                        LoadHistory();
                    }
                }
            }
        }

        /// <summary>
        /// Clears stored history and the in-memory lists shown, then leaves select mode.
        /// </summary>
        private void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            var confirm = CustomDialog.ShowConfirm(
                this,
                "Очистить историю",
                "Вы уверены, что хотите удалить всю историю?",
                "Удалить", "Отмена");

            if (confirm)
            {
                _settingsService.ClearHistory();
                _allHistory.Clear();
                _displayedHistory.Clear();
                UpdateHistoryEmptyState();
                ExitSelectMode();
            }
        }

        /// <summary>
        /// Select mode for history: item clicks are ignored and checked ids collect in
        /// _selectedHistoryIds.
        /// </summary>
        private bool _isSelectMode;
        private HashSet<string> _selectedHistoryIds = new HashSet<string>();

        private void ToggleSelectMode_Click(object sender, RoutedEventArgs e)
        {
            if (_isSelectMode)
            {
                ExitSelectMode();
            }
            else
            {
                EnterSelectMode();
            }
        }

        /// <summary>
        /// Starts from an empty selection and shows the action bar with a zero count.
        /// </summary>
        private void EnterSelectMode()
        {
            _isSelectMode = true;
            _selectedHistoryIds.Clear();
            
            SelectModeButton.Content = "Готово";
            SelectionActionBar.Visibility = Visibility.Visible;
            UpdateSelectionUI();
            
            HistoryListBox.Tag = "select";
        }

        /// <summary>
        /// Ends select mode and unchecks every loaded item.
        /// </summary>
        private void ExitSelectMode()
        {
            _isSelectMode = false;
            _selectedHistoryIds.Clear();
            
            SelectModeButton.Content = "Выбрать";
            SelectionActionBar.Visibility = Visibility.Collapsed;
            SelectAllCheckBox.IsChecked = false;
            
            HistoryListBox.Tag = null;
            ClearHistorySelection();
        }

        private void CancelSelectMode_Click(object sender, RoutedEventArgs e)
        {
            ExitSelectMode();
        }

        /// <summary>
        /// Clears IsSelected on loaded items and unchecks their checkboxes; only checkboxes with a
        /// string Tag are item checkboxes. Items without a generated container return null and are
        /// skipped.
        /// </summary>
        private void ClearHistorySelection()
        {
            foreach (var item in _displayedHistory)
            {
                item.IsSelected = false;
                
                var container = HistoryListBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container != null)
                {
                    foreach (var checkbox in FindVisualChildren<CheckBox>(container).Where(cb => cb.Tag is string))
                    {
                        checkbox.IsChecked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first walk of the visual tree yielding every descendant of type T, each parent
        /// before its children; it is lazy, so FirstOrDefault stops at the first match.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            var childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                    yield return typedChild;
                
                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Adds or removes the checkbox's Tag id; the HashSet ignores duplicates, so repeated
        /// events keep the count right.
        /// </summary>
        private void HistoryItemCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb && cb.Tag is string id)
            {
                if (cb.IsChecked == true)
                {
                    _selectedHistoryIds.Add(id);
                }
                else
                {
                    _selectedHistoryIds.Remove(id);
                }
                UpdateSelectionUI();
            }
        }

        /// <summary>
        /// Selects every loaded item only; pages not yet loaded are not selected.
        /// </summary>
        private void SelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isSelectMode) return;
            
            _selectedHistoryIds.Clear();
            foreach (var item in _displayedHistory)
            {
                _selectedHistoryIds.Add(item.Id);
                item.IsSelected = true;
            }
            
            foreach (var item in _displayedHistory)
            {
                var container = HistoryListBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container != null)
                {
                    foreach (var checkbox in FindVisualChildren<CheckBox>(container).Where(cb => cb.Tag is string))
                    {
                        checkbox.IsChecked = true;
                    }
                }
            }
            UpdateSelectionUI();
        }

        /// <summary>
        /// Clears the selection and unchecks the checkboxes of all loaded items.
        /// </summary>
        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_isSelectMode) return;
            
            _selectedHistoryIds.Clear();
            foreach (var item in _displayedHistory)
            {
                item.IsSelected = false;
                
                var container = HistoryListBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container != null)
                {
                    foreach (var checkbox in FindVisualChildren<CheckBox>(container).Where(cb => cb.Tag is string))
                    {
                        checkbox.IsChecked = false;
                    }
                }
            }
            UpdateSelectionUI();
        }

        /// <summary>
        /// Shows the count and enables deletion only for a non-empty selection.
        /// </summary>
        private void UpdateSelectionUI()
        {
            var count = _selectedHistoryIds.Count;
            SelectionCountText.Text = $"{count} выбрано";
            DeleteSelectedButton.IsEnabled = count > 0;
            DeleteSelectedButton.Content = count > 0 ? $"Удалить выбранные ({count})" : "Удалить выбранные";
        }

        /// <summary>
        /// Deletes each selected id that is still among the loaded items, after confirmation; ids
        /// not found there are skipped. The selection is then cleared and select mode ends.
        /// </summary>
        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            var count = _selectedHistoryIds.Count;
            if (count == 0) return;

            var confirm = CustomDialog.ShowConfirm(
                this,
                "Удалить записи",
                $"Удалить {count} выбранных записей из истории?",
                "Удалить", "Отмена");

            if (confirm)
            {
                var idsToDelete = _selectedHistoryIds.ToList();
                
                foreach (var id in idsToDelete)
                {
                    var item = _displayedHistory.FirstOrDefault(h => h.Id == id);
                    if (item != null)
                    {
                        _displayedHistory.Remove(item);
                        if (_sortedHistory.Remove(item)) _historyLoadedCount--; // следующая страница не пропустит запись
                        _allHistory.Remove(item);
                        _settingsService.DeleteFromHistory(id);

                        if (item.IsFailed)
                        {
                            RetryQueueService.Instance.RemoveFromQueue(id);
                        }
                    }
                }

                _selectedHistoryIds.Clear();
                UpdateHistoryEmptyState();
                ExitSelectMode();
            }
        }

        /// <summary>
        /// The category filter always starts with All, followed by the default categories; a first
        /// load selects All.
        /// </summary>
        private void LoadDictionary()
        {
            var categories = new List<string> { "All" };
            categories.AddRange(DictionaryCategory.DefaultCategories);
            DictionaryCategoryFilter.ItemsSource = categories;
            
            if (DictionaryCategoryFilter.SelectedItem == null)
                DictionaryCategoryFilter.SelectedIndex = 0;
                
            RefreshDictionaryList();
        }

        /// <summary>
        /// Searches through the service, then keeps only the exact category unless All is chosen.
        /// </summary>
        private void RefreshDictionaryList()
        {
            var search = DictionarySearchBox?.Text ?? "";
            var category = DictionaryCategoryFilter?.SelectedItem?.ToString() ?? "All";

            var entries = DictionaryService.Instance.SearchEntries(search);
            if (category != "All")
            {
                entries = entries.Where(e => e.Category == category).ToList();
            }

            DictionaryList.ItemsSource = entries;
            UpdateDictionaryEmptyState(entries.Count > 0);
        }

        private void UpdateDictionaryEmptyState(bool hasItems)
        {
            DictionaryEmptyState.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
        }

        private void DictionarySearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshDictionaryList();
        }

        private void DictionaryCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshDictionaryList();
        }

        /// <summary>
        /// The pronunciation text is split on commas, trimmed, with empty parts dropped, and each
        /// part becomes its own entry for the same word, e.g. a, b, adds two entries; blank input
        /// adds none.
        /// </summary>
        private void AddDictionaryEntry_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new DictionaryEntryDialog { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                var pronunciations = dialog.Pronunciation.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var p in pronunciations)
                {
                    DictionaryService.Instance.AddEntry(dialog.Word, p, dialog.Category);
                }
                RefreshDictionaryList();
            }
        }

        /// <summary>
        /// Editing passes the pronunciation text as one string, without the comma splitting used
        /// when adding.
        /// </summary>
        private void EditDictionaryEntry_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string entryId)
            {
                var entry = DictionaryService.Instance.Entries.FirstOrDefault(x => x.Id == entryId);
                if (entry != null)
                {
                    var dialog = new DictionaryEntryDialog(entry) { Owner = this };
                    if (dialog.ShowDialog() == true)
                    {
                        DictionaryService.Instance.UpdateEntry(entryId, dialog.Word, dialog.Pronunciation, dialog.Category);
                        RefreshDictionaryList();
                    }
                }
            }
        }

        private void DeleteDictionaryEntry_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string entryId)
            {
                var confirm = CustomDialog.ShowConfirm(
                    this,
                    "Удалить запись",
                    "Удалить эту запись из словаря?",
                    "Удалить", "Отмена");

                if (confirm)
                {
                    DictionaryService.Instance.DeleteEntry(entryId);
                    RefreshDictionaryList();
                }
            }
        }

        /// <summary>
        /// Opens the referral page the same way settings are opened, then fills in the link.
        /// </summary>
        private void ReferralButton_Click(object sender, RoutedEventArgs e)
        {
            HideAllSections();
            if (ReferralSection != null)
                ReferralSection.Visibility = Visibility.Visible;
            NavHome.IsChecked = false;
            NavHistory.IsChecked = false;
            NavClipboard.IsChecked = false;
            NavFiles.IsChecked = false;
            NavProducts.IsChecked = false;
            NavDictionary.IsChecked = false;
            NavTextExpansion.IsChecked = false;
            LoadReferralData();
        }

        /// <summary>
        /// Uses the server's referral code when present, otherwise one derived from the email: the
        /// first 4 bytes of its SHA-256 as 8 uppercase hex characters. Without an email the code is
        /// GUEST; signed-out users see a sign-in message instead of a link.
        /// </summary>
        private void LoadReferralData()
        {
            var auth = AuthService.Instance;
            if (auth.IsAuthenticated && auth.CurrentUser != null)
            {
                var refCode = auth.CurrentUser.ReferralCode;
                if (string.IsNullOrEmpty(refCode))
                {
                    // string.GetHashCode меняется от запуска к запуску — код из SHA-256 email одинаков всегда
                    var email = auth.CurrentUser.Email;
                    refCode = email == null ? "GUEST" : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(email)), 0, 4);
                }
                ReferralLinkInput.Text = $"https://app.example/ref/{refCode}";
            }
            else
            {
                ReferralLinkInput.Text = "Sign in to get your referral link";
            }
        }

        /// <summary>
        /// The sign-in message is recognised by its prefix and is never copied.
        /// </summary>
        private void CopyReferralLink_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(ReferralLinkInput.Text) && !ReferralLinkInput.Text.StartsWith("Sign in"))
            {
                if (TryCopyText(ReferralLinkInput.Text))
                {
                    CustomDialog.ShowInfo(this, "Готово", "Реферальная ссылка скопирована в буфер обмена!", "OK");
                }
            }
            else
            {
                CustomDialog.ShowInfo(this, "Внимание", "Войдите в аккаунт, чтобы получить реферальную ссылку.", "OK");
            }
        }

        // ==================== SNIPPETS ====================

        private void LoadSnippets()
        {
            // Snippets need no setup beyond a list refresh.
            RefreshSnippetList();
        }

        /// <summary>
        /// Refreshes from the service search, passing an empty string when the box is absent, and
        /// toggles the empty state.
        /// </summary>
        private void RefreshSnippetList()
        {
            var search = SnippetSearchBox?.Text ?? "";
            var snippets = SnippetService.Instance.SearchSnippets(search);
            
            SnippetList.ItemsSource = snippets;
            UpdateSnippetsEmptyState(snippets.Count > 0);
        }

        private void UpdateSnippetsEmptyState(bool hasItems)
        {
            SnippetsEmptyState.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SnippetSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshSnippetList();
        }

        /// <summary>
        /// A cancelled dialog adds nothing.
        /// </summary>
        private void AddSnippet_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SnippetEntryDialog { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                SnippetService.Instance.AddSnippet(dialog.Trigger, dialog.ExpandedText, dialog.Description);
                RefreshSnippetList();
            }
        }

        /// <summary>
        /// Looks the snippet up by the id in the button's Tag; an unknown id does nothing.
        /// </summary>
        private void EditSnippet_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string snippetId)
            {
                var snippet = SnippetService.Instance.Snippets.FirstOrDefault(s => s.Id == snippetId);
                if (snippet != null)
                {
                    var dialog = new SnippetEntryDialog(snippet) { Owner = this };
                    if (dialog.ShowDialog() == true)
                    {
                        SnippetService.Instance.UpdateSnippet(snippetId, dialog.Trigger, dialog.ExpandedText, dialog.Description);
                        RefreshSnippetList();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes by id after confirmation and refreshes the list.
        /// </summary>
        private void DeleteSnippet_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string snippetId)
            {
                var confirm = CustomDialog.ShowConfirm(
                    this,
                    "Удалить сниппет",
                    "Вы уверены, что хотите удалить этот сниппет?",
                    "Удалить", "Отмена");

                if (confirm)
                {
                    SnippetService.Instance.DeleteSnippet(snippetId);
                    RefreshSnippetList();
                }
            }
        }

        /// <summary>
        /// Cancels every close request and hides the window instead, so its state and event
        /// subscriptions stay alive and it can be shown again later.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}

/*
 * Rewrites a source text in selectable styles inside a borderless window. Clicking a tab sends the
 * left box's text through the injected _process delegate, caches the output per tab key in
 * _results and shows it in ResultBox. _tabs merges the non-hidden Builtins with user prompts from
 * settings. Reorders, hides, restores, edits and deletes change _tabs, save through
 * SettingsService, and then RenderTabs rebuilds the buttons. The modal editor's async translations
 * re-check _editingTab and _editingBuiltin after each await. Source changes clear every cached
 * result, manual result edits are written back into the cache, and Replace closes the window
 * before passing the text to _onReplace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using VALBEREL.Models;
using VALBEREL.Services;

namespace VALBEREL.Views
{
    /// <summary>
    /// Окно пост-обработки текста: исходный текст (вставляется вручную или из истории) + вкладки-стили
    /// (встроенные тона и пользовательские табы с произвольным промптом). Окно можно оставить открытым.
    /// </summary>
    public partial class TextProcessorWindow : Window
    {
        // Встроенные табы; ключ таба совпадает с именем тона.
        private static readonly TabDef[] Builtins = {
            new() { Key = "neutral", Title = "Нейтральный", Tone = "neutral" },
            new() { Key = "concise", Title = "Кратко", Tone = "concise" },
            new() { Key = "summary", Title = "Сжатый", Tone = "summary" },
            new() { Key = "theses", Title = "Тезисы", Tone = "theses" },
            new() { Key = "readable", Title = "Читаемый", Tone = "readable" },
            new() { Key = "grammar", Title = "Грамматика", Tone = "grammar" },
            new() { Key = "formal", Title = "Деловой", Tone = "formal" },
            new() { Key = "cultured", Title = "Культурный", Tone = "cultured" },
        };

        /// <summary>
        /// Mutable descriptor of one tab. Instances in _tabs are edited in place by the editors.
        /// LoadTabs and RestoreHiddenBuiltin build fresh copies from Builtins, so the static array
        /// itself is only ever read.
        /// </summary>
        private class TabDef
        {
            /// <summary>
            /// Identity used for _results, _activeKey, drag data and the persisted tab order.
            /// Builtins use the tone name and custom tabs use "custom:" plus the title, so renaming
            /// a custom tab changes its key.
            /// </summary>
            public string Key = "";
            public string Title = "";
            public string Tone;          // для встроенных — имя тона; у пользовательских null
            public string Prompt;        // для пользовательских — текст; для встроенных — переопределение (null = дефолт)
            /// <summary>
            /// Selects both the context menu (edit/delete versus edit prompt/hide) and the call
            /// shape used in ActivateTabAsync.
            /// </summary>
            public bool IsCustom;
            /// <summary>
            /// Only forwarded to _process for custom tabs; builtin requests always pass true.
            /// </summary>
            public bool SameLanguage = true;
            public string ExtraRules = "";   // для встроенных — дополнительные правила поверх дефолтного тона
            /// <summary>
            /// Like SameLanguage, only custom tabs forward this; builtin requests always pass
            /// false.
            /// </summary>
            public bool DontChangeMeaning;
        }

        private readonly Func<string, string, string, bool, bool, bool, string, Task<string>> _process; // (text, tone, customPrompt, filter, sameLanguage, dontChangeMeaning, extraRules) -> result
        private readonly Func<string, string, bool, Task<string>> _translate;  // (text, targetLanguage, literal) -> translated (or null)
        /// <summary>
        /// Invoked by Replace_Click with the final result text, after the window has been closed.
        /// </summary>
        private readonly Action<string> _onReplace;
        /// <summary>
        /// Most persistence methods reload settings from this service just before changing and
        /// saving them, so each save starts from the latest stored state.
        /// </summary>
        private readonly SettingsService _settings;

        /// <summary>
        /// Display and persistence order of all listed tabs. LayoutTabs splits it into buttons and
        /// the overflow menu without reordering it.
        /// </summary>
        private List<TabDef> _tabs = new();
        private readonly Dictionary<string, string> _results = new(); // результаты обработки по ключу таба
        /// <summary>
        /// Key of the highlighted tab whose result is shown. Null means no tab is active, and
        /// Result_TextChanged then stops caching edits.
        /// </summary>
        private string _activeKey;
        /// <summary>
        /// Set by SetBusy around a _process call. Tab clicks, overflow items, add-tab and result
        /// undo/redo are ignored while it is true.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Raised while code assigns SourceBox.Text, so Source_TextChanged does not treat the
        /// assignment as a user edit and reset results.
        /// </summary>
        private bool _suppressSourceChanged;
        /// <summary>
        /// Raised while code assigns ResultBox.Text, so Result_TextChanged does not write the
        /// programmatic text back into _results.
        /// </summary>
        private bool _suppressResultChanged;
        private TabDef _editingTab;                       // null + окно открыто = создание нового таба
        private bool _editingBuiltin;                     // редактор редактирует промпт встроенного таба
        private bool _editingBuiltinBoxIsEnglish = true;  // в редакторе встроенного таба показан английский (true) или перевод (false)
        /// <summary>
        /// Window-relative pointer position of the last press on a history card, compared against
        /// the system drag distances.
        /// </summary>
        private Point _historyDragStart;
        /// <summary>
        /// Press position of the tab button under the pointer, used for the same drag threshold as
        /// history cards.
        /// </summary>
        private Point _tabDragStart;
        /// <summary>
        /// Set on press and cleared as soon as a drag starts, so one press starts at most one drag.
        /// </summary>
        private string _tabDragKey;
        /// <summary>
        /// Private data format for tab drags, so tab buttons ignore other dropped data such as
        /// plain history text.
        /// </summary>
        private const string TabDragFormat = "VALBEREL.TabKey";
        /// <summary>
        /// Width reserved for the overflow button while deciding whether the next tab still fits.
        /// </summary>
        private const double TabOverflowWidth = 56;
        /// <summary>
        /// Thickness, in window units, of the edge band that the WM_NCHITTEST hook reports as a
        /// resize area.
        /// </summary>
        private const int ResizeBorder = 6;

        public TextProcessorWindow(
            Func<string, string, string, bool, bool, bool, string, Task<string>> process,
            Func<string, string, bool, Task<string>> translate,
            Action<string> onReplace,
            SettingsService settings)
        {
            InitializeComponent();
            _process = process;
            _translate = translate;
            _onReplace = onReplace;
            _settings = settings;

            // Restores the saved size only when it is not below the minimums. Settings failures
            // are swallowed, so the window still opens with its default size.
            try
            {
                var s = _settings?.LoadSettings();
                if (s != null)
                {
                    if (s.PostProcessWindowWidth >= MinWidth) Width = s.PostProcessWindowWidth;
                    if (s.PostProcessWindowHeight >= MinHeight) Height = s.PostProcessWindowHeight;
                }
            }
            catch { }

            // Tabs are built before the first render. LayoutTabs treats an unmeasured TabsScroll
            // as unlimited width and runs again on its SizeChanged.
            LoadTabs();
            RenderTabs();

            // Escape first closes the modal editor without saving, and only closes the window when
            // no editor is open.
            KeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape) return;
                if (ModalOverlay.Visibility == Visibility.Visible) CancelEditor();
                else Close();
            };

            // The handler is detached on Closed, so the shared ThemeService instance does not keep
            // calling into a closed window.
            ThemeService.Instance.ThemeChanged += OnThemeChanged;
            Closed += (_, _) => ThemeService.Instance.ThemeChanged -= OnThemeChanged;
        }

        // Кисти табов и карточек истории берутся через FindResource при построении — после смены темы
        // перестраиваем их, чтобы подтянуть активный словарь.
        private void OnThemeChanged(object sender, AppTheme theme)
        {
            RenderTabs();
            if (HistoryPanel.Visibility == Visibility.Visible) RenderHistory();
        }

        /// <summary>
        /// Looks up a brush in the currently merged theme resources; FindResource throws if the key
        /// is missing.
        /// </summary>
        private Brush Res(string key) => (Brush)FindResource(key);

        // === Панель исходного текста: undo/redo + очистка ===
        private void SourceUndo_Click(object sender, RoutedEventArgs e)
        {
            // The CanUndo guard makes the click a no-op on an empty stack. The buttons are
            // refreshed afterwards because undo changes both the undo and redo stacks.
            if (SourceBox.CanUndo) SourceBox.Undo();
            UpdateUndoButtons();
        }

        private void SourceRedo_Click(object sender, RoutedEventArgs e)
        {
            if (SourceBox.CanRedo) SourceBox.Redo();
            UpdateUndoButtons();
        }

        private void ResultUndo_Click(object sender, RoutedEventArgs e)
        {
            // Result undo is blocked during processing, because ResultBox is hidden then and its
            // text may be replaced when the request returns.
            if (_busy) return;
            if (ResultBox.CanUndo) ResultBox.Undo();
            UpdateUndoButtons();
        }

        private void ResultRedo_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            if (ResultBox.CanRedo) ResultBox.Redo();
            UpdateUndoButtons();
        }

        /// <summary>
        /// Mirrors the four undo/redo stacks into the buttons' enabled states. Callers invoke it
        /// after every undo, redo, text change and programmatic reset.
        /// </summary>
        private void UpdateUndoButtons()
        {
            SourceUndoBtn.IsEnabled = SourceBox.CanUndo;
            SourceRedoBtn.IsEnabled = SourceBox.CanRedo;
            ResultUndoBtn.IsEnabled = ResultBox.CanUndo;
            ResultRedoBtn.IsEnabled = ResultBox.CanRedo;
        }

        // Стек undo/redo в WPF не сбрасывается присвоением Text —
        // setter IsUndoEnabled (false-выключение обнуляет стек, см. документацию .NET) делает явный сброс
        // на каждом программном переключении видимого результата, где смешивание действий нежелательно.
        private static void ClearUndo(TextBox box)
        {
            box.IsUndoEnabled = false;
            box.IsUndoEnabled = true;
        }

        /// <summary>Общая точка входа: кнопка "Пост-обработка" в карточке + двойной клик в истории.</summary>
        public void ShowFor(string original)
        {
            // The flag keeps Source_TextChanged from calling ResetResults here. ShowFor resets the
            // results itself a few lines later, once, after clearing the undo stack.
            _suppressSourceChanged = true;
            // Null becomes an empty source, and surrounding whitespace is trimmed before display.
            SourceBox.Text = (original ?? "").Trim();
            _suppressSourceChanged = false;
            ClearUndo(SourceBox);
            SourceHint.Visibility = string.IsNullOrEmpty(SourceBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            ResetResults();
            // A visible history panel is rebuilt so that it reflects entries added since it was
            // last rendered.
            if (HistoryPanel.Visibility == Visibility.Visible) RenderHistory();
            // Окно могло быть свёрнуто — вернуть в обычное состояние.
            WindowState = WindowState.Normal;
            // Show followed by Activate works both for a first open and for an already open
            // window, bringing it to the foreground.
            Show();
            Activate();
        }

        /// <summary>Точка входа из настроек: «Изменить» — редактор промпта встроенного стиля tone, «Создать стиль…» — новый таб (tone = null).</summary>
        public void OpenStyleEditor(string? tone, string? title)
        {
            // ShowFor("") clears the source and every cached result before the editor opens.
            ShowFor("");
            // A null tone opens the empty custom-tab editor.
            if (tone == null) { OpenEditor(null); return; }
            // Overrides are read only for the fallback TabDef below. A tab already in _tabs
            // carries its override from LoadTabs, and the fallback is never added to _tabs.
            var overrides = _settings?.LoadSettings()?.BuiltinToneOverrides;
            // Скрытый встроенный таб в списке отсутствует — редактор открывается для него отдельно
            OpenBuiltinEditor(_tabs.FirstOrDefault(t => t.Tone == tone)
                ?? new TabDef { Key = tone, Title = title ?? tone, Tone = tone, Prompt = overrides != null && overrides.TryGetValue(tone, out var o) ? o : null });
        }

        private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove throws when the left button is no longer pressed by the time it runs.
                // The exception is ignored, so a very quick click on the header does nothing.
                try { DragMove(); } catch { }
            }
        }

        // === Табы ===
        private void LoadTabs()
        {
            // Rebuilds _tabs from settings: first the non-hidden builtins, each with its extra
            // rules and prompt override, then the custom prompts, and finally the whole list is
            // sorted by the saved key order.
            var s = _settings?.LoadSettings();
            // Each saved prompt becomes a custom tab keyed "custom:" plus its name, matching the
            // keys written by EditorSave_Click.
            var custom = (s?.SavedPrompts ?? new List<SavedPrompt>())
                .Select(p => new TabDef
                {
                    Key = "custom:" + p.Name,
                    Title = p.Name,
                    Prompt = p.Prompt,
                    IsCustom = true,
                    SameLanguage = p.SameLanguage,
                    DontChangeMeaning = p.DontChangeMeaning
                })
                .ToList();
            var extraRules = s?.BuiltinToneExtraRules ?? new Dictionary<string, string>();
            var overrides = s?.BuiltinToneOverrides ?? new Dictionary<string, string>();
            // Hidden tones are filtered out here; they come back only through
            // RestoreHiddenBuiltin.
            var hiddenTones = new HashSet<string>(s?.HiddenBuiltinTones ?? new List<string>());
            var all = Builtins
                .Where(b => !hiddenTones.Contains(b.Tone))
                .Select(b => new TabDef
                {
                    Key = b.Key,
                    Title = b.Title,
                    Tone = b.Tone,
                    ExtraRules = extraRules.TryGetValue(b.Tone, out var er) ? er : "",
                    Prompt = overrides.TryGetValue(b.Tone, out var o) ? o : null
                })
                .Concat(custom)
                .ToList();
            // Keys missing from the saved order get int.MaxValue and go to the end, and OrderBy is
            // stable, so those tabs keep builtins-then-custom order. Example: the order
            // ["custom:A", "formal"] with all builtins and custom A gives custom:A, formal, then
            // neutral, concise and the rest in Builtins order.
            var order = s?.PostProcessTabOrder ?? new List<string>();
            _tabs = all.OrderBy(t =>
            {
                var i = order.IndexOf(t.Key);
                return i < 0 ? int.MaxValue : i;
            }).ToList();
        }

        /// <summary>
        /// Writes the custom tabs, in display order, as SavedPrompts, together with the full key
        /// order. Builtin overrides and hidden tones live in other settings and are not touched
        /// here. Failures are swallowed and leave the in-memory tabs as they are.
        /// </summary>
        private void PersistTabs()
        {
            try
            {
                var s = _settings?.LoadSettings();
                if (s == null) return;
                s.SavedPrompts = _tabs.Where(t => t.IsCustom)
                    .Select(t => new SavedPrompt { Name = t.Title, Prompt = t.Prompt ?? "", SameLanguage = t.SameLanguage, DontChangeMeaning = t.DontChangeMeaning })
                    .ToList();
                // Only keys currently in _tabs are saved. A hidden builtin therefore drops out of
                // the order and comes back at the end when it is restored.
                s.PostProcessTabOrder = _tabs.Select(t => t.Key).ToList();
                _settings.SaveSettings(s);
            }
            catch { }
        }

        private void RenderTabs()
        {
            // Панель не прокручивается: всё, что видимо, работает всегда; что не влезает — в меню справа
            // (порядок не разрывается). Доступная ширина — ширина скролла, когда известна.
            LayoutTabs();
        }

        /// <summary>
        /// Lays the tabs out again on every width change of the scroll host, so tabs move between
        /// the row and the overflow menu as the window resizes.
        /// </summary>
        private void TabsScroll_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutTabs();

        // Прибавка за padding/зазор между табами — без неё просчёт «влезает» врал бы впритык.
        private static double EstTabWidth(string title) => title.Length * 7.5 + 30;

        private void LayoutTabs()
        {
            // Guards calls made before the named element is connected.
            if (TabsPanel == null) return;
            TabsPanel.Children.Clear();
            if (_tabs.Count == 0) return;

            // ActualWidth stays 0 before the first layout pass.
            var available = TabsScroll?.ActualWidth ?? 0;
            if (available <= 1) available = double.MaxValue;   // ещё не взвешено — всё влезает

            // Всегда выводим хотя бы один таб, даже если он шире доступной ширины — иначе при крайне
            // узком окне панель выглядела бы пустой. Если после таба остаются ещё, оставляем место под кнопку меню.
            var visible = new List<TabDef>();
            var hidden = new List<TabDef>();
            double w = 0;
            for (int i = 0; i < _tabs.Count; i++)
            {
                double tabW = EstTabWidth(_tabs[i].Title);
                // The overflow width is reserved only while tabs remain after this one. Example
                // with available 300: "Нейтральный" (11 chars, 112.5) needs 168.5 and fits, and
                // "Кратко" (75) needs 243.5 and fits. "Сжатый" (75) needs 318.5, so it and the
                // five tabs after it go to the menu.
                double need = w + tabW + (_tabs.Count - i - 1 > 0 ? TabOverflowWidth : 0);
                // Once one tab fails to fit, all later tabs are hidden together, so the visible
                // row stays a prefix of _tabs.
                if (need <= available || visible.Count == 0) { visible.Add(_tabs[i]); w += tabW; }
                else { hidden.AddRange(_tabs.GetRange(i, _tabs.Count - i)); break; }
            }
            // Активный таб может оказаться в меню — меняем местами последний
            // видимый с ним, чтобы подсветка не пропала.
            if (_activeKey != null && hidden.Any(t => t.Key == _activeKey) && visible.Count > 0)
            {
                // The swap exchanges entries only in these two display lists; _tabs and the
                // persisted order are unchanged.
                var hiddenIdx = hidden.FindIndex(t => t.Key == _activeKey);
                var lastVisibleIdx = visible.Count - 1;
                (visible[lastVisibleIdx], hidden[hiddenIdx]) = (hidden[hiddenIdx], visible[lastVisibleIdx]);
            }

            foreach (var tab in visible) TabsPanel.Children.Add(BuildTabButton(tab));
            // The overflow button is appended last, after the visible tabs.
            if (hidden.Count > 0) TabsPanel.Children.Add(BuildOverflowButton(hidden));
        }

        /// <summary>
        /// Builds a fresh button on every render. Its Tag carries the tab key that Tab_Click and
        /// the drag handlers read back.
        /// </summary>
        private Button BuildTabButton(TabDef tab)
        {
            var active = tab.Key == _activeKey;
            var btn = new Button
            {
                Content = tab.Title,
                Style = (Style)FindResource("TabButton"),
                Tag = tab.Key,
                Background = active ? Res("BrandPurpleBrush") : Res("BgTertiaryBrush"),
                Foreground = active ? Brushes.White : Res("TextPrimaryBrush")
            };
            btn.Click += Tab_Click;
            // Перетаскивание таба — переставить порядок; drop принимает сама кнопка, не TabsPanel.
            btn.AllowDrop = true;
            btn.PreviewMouseLeftButtonDown += TabBtn_PreviewMouseLeftButtonDown;
            btn.PreviewMouseMove += TabBtn_PreviewMouseMove;
            btn.DragOver += TabBtn_DragOver;
            btn.Drop += TabBtn_Drop;
            btn.ContextMenu = BuildTabContextMenu(tab);
            // Custom tabs show their prompt as a tooltip. Builtins show one only when their prompt
            // is overridden, and otherwise have no tooltip.
            btn.ToolTip = tab.IsCustom ? tab.Prompt : (tab.Prompt != null ? "Промпт изменён:\n" + tab.Prompt : null);
            return btn;
        }

        /// <summary>
        /// Each menu item captures the TabDef instance, so it acts on that object even after _tabs
        /// is reordered. The menus are rebuilt on every render.
        /// </summary>
        private ContextMenu BuildTabContextMenu(TabDef tab)
        {
            var menu = new ContextMenu { Style = (Style)FindResource("TabOverflowMenu") };
            var itemStyle = (Style)FindResource("TabOverflowMenuItem");
            var toStart = new MenuItem { Header = "Переместить в начало", Style = itemStyle };
            toStart.Click += (_, _) => MoveTabToStart(tab);
            var left = new MenuItem { Header = "Сдвинуть влево", Style = itemStyle };
            left.Click += (_, _) => MoveTab(tab, -1);
            var right = new MenuItem { Header = "Сдвинуть вправо", Style = itemStyle };
            right.Click += (_, _) => MoveTab(tab, 1);
            menu.Items.Add(toStart);
            menu.Items.Add(left);
            menu.Items.Add(right);
            if (tab.IsCustom)
            {
                menu.Items.Add(new Separator { Style = (Style)FindResource("TabMenuSeparator") });
                var edit = new MenuItem { Header = "Редактировать…", Style = itemStyle };
                edit.Click += (_, _) => OpenEditor(tab);
                var del = new MenuItem { Header = "Удалить", Style = itemStyle };
                del.Click += (_, _) => DeleteTab(tab);
                menu.Items.Add(edit);
                menu.Items.Add(del);
            }
            else
            {
                menu.Items.Add(new Separator { Style = (Style)FindResource("TabMenuSeparator") });
                var edit = new MenuItem { Header = tab.Prompt != null ? "Редактировать… (изменён)" : "Редактировать…", Style = itemStyle };
                edit.Click += (_, _) => OpenBuiltinEditor(tab);
                var hide = new MenuItem { Header = "Скрыть из списка", Style = itemStyle };
                hide.Click += (_, _) => HideBuiltinTab(tab);
                menu.Items.Add(edit);
                menu.Items.Add(hide);
            }
            return menu;
        }

        /// <summary>
        /// Removes the tab and its cached result from the window and clears the highlight if the
        /// tab was active. The tone is recorded in HiddenBuiltinTones, so LoadTabs skips it next
        /// time.
        /// </summary>
        private void HideBuiltinTab(TabDef tab)
        {
            _tabs.Remove(tab);
            _results.Remove(tab.Key);
            if (_activeKey == tab.Key) _activeKey = null;
            try
            {
                var s = _settings?.LoadSettings();
                if (s == null) return;
                // The Contains check keeps the hidden list free of duplicates.
                if (!s.HiddenBuiltinTones.Contains(tab.Tone)) s.HiddenBuiltinTones.Add(tab.Tone);
                _settings.SaveSettings(s);
            }
            catch { }
            // PersistTabs reloads settings after the save above, so it keeps the new hidden entry
            // while dropping the key from the order.
            PersistTabs();
            RenderTabs();
            StatusText.Text = $"Стиль «{tab.Title}» скрыт";
        }

        /// <summary>
        /// Unknown tones are ignored. The tab is rebuilt from Builtins with its stored extra rules
        /// and override, and is appended to _tabs only after the settings save; on a null service
        /// or an exception, _tabs is left unchanged.
        /// </summary>
        private void RestoreHiddenBuiltin(string tone)
        {
            var b = Builtins.FirstOrDefault(x => x.Tone == tone);
            if (b == null) return;
            try
            {
                var s = _settings?.LoadSettings();
                if (s == null) return;
                s.HiddenBuiltinTones.Remove(tone);
                var er = s.BuiltinToneExtraRules.TryGetValue(tone, out var erVal) ? erVal : "";
                var ovr = s.BuiltinToneOverrides.TryGetValue(tone, out var ovrVal) ? ovrVal : null;
                _settings.SaveSettings(s);
                _tabs.Add(new TabDef { Key = b.Key, Title = b.Title, Tone = b.Tone, ExtraRules = er, Prompt = ovr });
            }
            catch { return; }
            PersistTabs();
            RenderTabs();
            StatusText.Text = $"Стиль «{b.Title}» возвращён в список";
        }

        /// <summary>
        /// Index 0 (already first) and -1 (not in the list) both leave the order unchanged.
        /// </summary>
        private void MoveTabToStart(TabDef tab)
        {
            var idx = _tabs.IndexOf(tab);
            if (idx <= 0) return;
            _tabs.RemoveAt(idx);
            _tabs.Insert(0, tab);
            PersistTabs();
            RenderTabs();
        }

        /// <summary>
        /// Lists the hidden tabs in their order. Choosing one activates it, and LayoutTabs then
        /// swaps it into the visible row so its highlight stays visible.
        /// </summary>
        private Button BuildOverflowButton(List<TabDef> hidden)
        {
            var btn = new Button
            {
                Content = $"+{hidden.Count}  ▾",
                Style = (Style)FindResource("TabButton"),
                Background = Res("BgTertiaryBrush"),
                Foreground = Res("TextMutedBrush"),
                ToolTip = "Ещё табы"
            };
            // Меню прижато правым краем к правому нижнему углу кнопки.
            var menu = new ContextMenu
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.Custom,
                PlacementTarget = btn,
                Style = (Style)FindResource("TabOverflowMenu"),
                CustomPopupPlacementCallback = (popupSize, targetSize, _) => new[]
                {
                    new System.Windows.Controls.Primitives.CustomPopupPlacement(
                        new Point(targetSize.Width - popupSize.Width + 8, targetSize.Height - 8),
                        System.Windows.Controls.Primitives.PopupPrimaryAxis.None)
                }
            };
            var itemStyle = (Style)FindResource("TabOverflowMenuItem");
            foreach (var tab in hidden)
            {
                var item = new MenuItem { Header = tab.Title, Style = itemStyle };
                // The key, not the TabDef, is captured, so activation looks the tab up again in
                // _tabs at click time.
                var key = tab.Key;
                // As with Tab_Click, clicks are ignored while a request is running.
                item.Click += async (_, _) => { if (!_busy) await ActivateTabAsync(key); };
                menu.Items.Add(item);
            }
            btn.Click += (_, _) => menu.IsOpen = true;
            return btn;
        }

        /// <summary>
        /// async void is required for a Click handler; exceptions from _process are caught inside
        /// ActivateTabAsync.
        /// </summary>
        private async void Tab_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            if (sender is Button b && b.Tag is string key) await ActivateTabAsync(key);
        }

        /// <summary>
        /// Switches the active tab and shows its result, calling _process only when the key has no
        /// cached result. An empty or whitespace source leaves the active tab unchanged and only
        /// sets a status message.
        /// </summary>
        private async Task ActivateTabAsync(string key)
        {
            var tab = _tabs.FirstOrDefault(t => t.Key == key);
            if (tab == null) return;
            var src = SourceBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(src)) { StatusText.Text = "Слева пусто — вставьте текст для обработки"; return; }

            StashActiveResultEdits();   // результат этого стиля уходит в фон — не потерять правку правее

            _activeKey = key;
            // RenderTabs runs before any await, so the new highlight appears while the request is
            // still running.
            RenderTabs();

            // A cached entry, which may include the user's own edits, is shown as-is without a new
            // request.
            if (_results.TryGetValue(key, out var cached)) { ShowResult(cached); return; }

            // Длинные тексты — обрезаем.
            if (src.Length > 10000) src = src.Substring(0, 10000);

            SetBusy(true);
            try
            {
                // The profanity-filter setting applies to every tab except the "cultured" one.
                var filter = _settings.LoadSettings().ReplaceProfanity && tab.Key != "cultured";
                string result;
                if (tab.IsCustom)
                {
                    // Custom tabs always use tone "none" with their own prompt and send no extra
                    // rules.
                    result = await _process(src, "none", tab.Prompt, filter, tab.SameLanguage, tab.DontChangeMeaning, null);
                }
                else
                {
                    // Встроенный таб с промптом, отличным от дефолтного (переопределённым) — передаём его
                    // через customPrompt (tone "none"), чтобы дополнительные правила не мешались.
                    result = tab.Prompt != null
                        ? await _process(src, "none", tab.Prompt, filter, true, false, null)
                        : await _process(src, tab.Tone, null, filter, true, false, tab.ExtraRules);
                }
                if (_activeKey == key) // за время запроса исходник или промпт сменились — такой результат устарел, не кэшируем
                {
                    // A null result is cached and shown as empty text.
                    _results[key] = result ?? "";
                    ShowResult(_results[key]);
                }
            }
            catch (Exception ex)
            {
                // A failure leaves no cache entry, so clicking the tab again retries. The result
                // box stays hidden and SetBusy(false) shows the hint.
                StatusText.Text = "Ошибка: " + ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>Правки в правой области живут только в `ResultBox.Text` — переключение на другой таб
        /// перезатирает их. Сохраняем в `_results`, чтобы переход туда и обратно показывал именно ту редакцию.</summary>
        private void StashActiveResultEdits()
        {
            // Stashes only when a result is visible. During processing ResultBox is collapsed, so
            // nothing is stashed then.
            if (_activeKey != null && ResultBox.Visibility == Visibility.Visible)
                _results[_activeKey] = ResultBox.Text;
        }

        /// <summary>
        /// Displays the text without caching it again and starts a fresh undo history, so undo
        /// cannot step back into another tab's text.
        /// </summary>
        private void ShowResult(string text)
        {
            _suppressResultChanged = true;
            ResultBox.Text = text;
            _suppressResultChanged = false;
            ClearUndo(ResultBox);
            ResultHint.Visibility = Visibility.Collapsed;
            ResultBox.Visibility = Visibility.Visible;
            CopyBtn.IsEnabled = true;
            ReplaceBtn.IsEnabled = true;
            // Resets the copy feedback label left over from a previous copy.
            CopyBtn.Content = "Копировать";
            UpdateUndoButtons();
        }

        /// <summary>
        /// Drops every cached result and the active tab, hides the result box, and disables Copy
        /// and Replace. Called from ShowFor and whenever the user changes the source.
        /// </summary>
        private void ResetResults()
        {
            _results.Clear();
            _activeKey = null;
            _suppressResultChanged = true;
            ResultBox.Text = "";
            _suppressResultChanged = false;
            ClearUndo(ResultBox);
            ResultBox.Visibility = Visibility.Collapsed;
            ResultHint.Visibility = Visibility.Visible;
            CopyBtn.IsEnabled = false;
            ReplaceBtn.IsEnabled = false;
            CopyBtn.Content = "Копировать";
            RenderTabs();
            UpdateUndoButtons();
        }

        // === Перетаскивание табов (изменить порядок) ===
        // Preview/DragOver/Drop висят на конкретных кнопках табов.
        private void TabBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Preview events are used because Button handles the ordinary left press itself.
            _tabDragStart = e.GetPosition(this);
            _tabDragKey = (sender as Button)?.Tag as string;
        }

        private void TabBtn_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_tabDragKey == null || e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(this);
            // Movement smaller than the system drag distances on both axes keeps the press a
            // normal click.
            if (Math.Abs(pos.X - _tabDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _tabDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var key = _tabDragKey;
            _tabDragKey = null;
            // DoDragDrop runs until the drop completes, and a Drop on another tab button reorders
            // _tabs during that call.
            DragDrop.DoDragDrop((Button)sender, new DataObject(TabDragFormat, key), DragDropEffects.Move);
        }

        private void TabBtn_DragOver(object sender, DragEventArgs e)
        {
            // Only tab drags are accepted; any other data keeps the default effect.
            if (!e.Data.GetDataPresent(TabDragFormat)) return;
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void TabBtn_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(TabDragFormat) || sender is not Button b || b.Tag is not string targetKey) return;
            var sourceKey = e.Data.GetData(TabDragFormat) as string;
            if (string.IsNullOrEmpty(sourceKey) || sourceKey == targetKey) return;
            var sourceTab = _tabs.FirstOrDefault(t => t.Key == sourceKey);
            // Без цели в _tabs FindIndex вернул бы -1, и List.Insert бросил бы ArgumentOutOfRangeException.
            if (sourceTab == null || !_tabs.Any(t => t.Key == targetKey)) return;
            // Dropping on the right half inserts the tab after the target, and on the left half
            // before it. Example: with [A, B, C] and A dropped on C's right half, removing A gives
            // [B, C], C is at index 1, and inserting at 2 gives [B, C, A].
            var dropAfter = e.GetPosition(b).X > b.ActualWidth / 2;
            // The source is removed first, so the target index is computed in the shortened list.
            _tabs.Remove(sourceTab);
            var ti = _tabs.FindIndex(t => t.Key == targetKey) + (dropAfter ? 1 : 0);
            _tabs.Insert(ti, sourceTab);
            PersistTabs();
            RenderTabs();
            e.Handled = true;
        }

        /// <summary>
        /// Swaps the tab with its neighbour in direction dir (-1 left, +1 right). A move past
        /// either end, or for a tab no longer in _tabs, does nothing.
        /// </summary>
        private void MoveTab(TabDef tab, int dir)
        {
            var i = _tabs.IndexOf(tab);
            var j = i + dir;
            if (i < 0 || j < 0 || j >= _tabs.Count) return;
            (_tabs[i], _tabs[j]) = (_tabs[j], _tabs[i]);
            PersistTabs();
            RenderTabs();
        }

        /// <summary>
        /// Removes a custom tab together with its cached result and clears the highlight if it was
        /// active. PersistTabs then rewrites SavedPrompts without it.
        /// </summary>
        private void DeleteTab(TabDef tab)
        {
            _tabs.Remove(tab);
            _results.Remove(tab.Key);
            if (_activeKey == tab.Key) _activeKey = null;
            PersistTabs();
            RenderTabs();
            StatusText.Text = $"Таб «{tab.Title}» удалён";
        }

        // === История (выдвижная левая колонка, как в браузерном ChatGPT) ===
        private void HistoryToggle_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the column. The list is rebuilt each time it opens rather than kept up to
            // date while hidden.
            var show = HistoryPanel.Visibility != Visibility.Visible;
            HistoryPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            HistoryToggleBtn.Content = show ? "‹" : "›";
            if (show) RenderHistory();
        }

        private void RenderHistory()
        {
            HistoryItemsPanel.Children.Clear();
            List<HistoryItem> items;
            // Shows at most the first 30 entries returned by LoadHistory; any load failure is
            // treated as an empty history.
            try { items = _settings?.LoadHistory()?.Take(30).ToList() ?? new List<HistoryItem>(); }
            catch { items = new List<HistoryItem>(); }
            if (items.Count == 0)
            {
                HistoryItemsPanel.Children.Add(new TextBlock
                {
                    Text = "История пуста — надиктуйте что-нибудь.",
                    Foreground = Res("TextMutedBrush"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(6)
                });
                return;
            }
            foreach (var item in items)
            {
                // Blank entries get no card.
                if (string.IsNullOrWhiteSpace(item.Text)) continue;
                var body = new TextBlock
                {
                    Text = item.Text,
                    Foreground = Res("TextSecondaryBrush"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 44,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                var meta = new TextBlock
                {
                    Text = $"{item.FormattedDate}  ·  {item.WordCount} сл.",
                    Foreground = Res("TextMutedBrush"),
                    FontSize = 10,
                    Margin = new Thickness(0, 0, 0, 3)
                };
                var stack = new StackPanel();
                stack.Children.Add(meta);
                stack.Children.Add(body);
                // The card's Tag holds the full entry text, which both double-click and drag read
                // from there.
                var card = new Border
                {
                    Background = Res("BgTertiaryBrush"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(9, 7, 9, 7),
                    Margin = new Thickness(0, 0, 0, 6),
                    Cursor = Cursors.Hand,
                    Tag = item.Text,
                    ToolTip = "Перетащите в «Исходный» (двойной клик — добавить в конец)",
                    Child = stack
                };
                // Перетаскивание — PreviewMouse*, иначе внутренние TextBlock
                // скрадут событие до border'а, и drag никогда не инициируется.
                card.PreviewMouseLeftButtonDown += HistoryCard_MouseDown;
                card.PreviewMouseMove += HistoryCard_MouseMove;
                card.MouseLeftButtonUp += HistoryCard_MouseUp;
                HistoryItemsPanel.Children.Add(card);
            }
        }

        // Перетаскивание исторической записи в исходный текст (или двойной клик — добавить в конец).
        private void HistoryCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Stores the press position for the drag threshold. On the second press of a double
            // click, the text is appended and the event is marked handled.
            _historyDragStart = e.GetPosition(this);
            if (e.ClickCount == 2 && sender is Border b && b.Tag is string t) { AppendToSource(t); e.Handled = true; }
        }

        private void HistoryCard_MouseMove(object sender, MouseEventArgs e)
        {
            // Runs only while the left button is down over a card that carries text.
            if (e.LeftButton != MouseButtonState.Pressed || sender is not Border b || b.Tag is not string t) return;
            var pos = e.GetPosition(this);
            if (Math.Abs(pos.X - _historyDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _historyDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The entry is offered as plain string data with the Copy effect, so the card stays in
            // the history.
            DragDrop.DoDragDrop(b, t, DragDropEffects.Copy);
        }

        private void HistoryCard_MouseUp(object sender, MouseButtonEventArgs e) { }

        /// <summary>
        /// An empty source takes the trimmed entry; otherwise an empty line separates the two.
        /// Example: "abc  " plus " d" gives abc, an empty line, then d. The Text assignment is not
        /// suppressed, so Source_TextChanged resets the cached results.
        /// </summary>
        private void AppendToSource(string text)
        {
            var cur = SourceBox.Text ?? "";
            SourceBox.Text = string.IsNullOrWhiteSpace(cur) ? text.Trim() : cur.TrimEnd() + "\n\n" + text.Trim();
            SourceBox.CaretIndex = SourceBox.Text.Length;
            SourceBox.ScrollToEnd();
        }

        // === Исходный текст ===
        private void Source_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The hint and undo buttons update even for programmatic changes; only the result
            // reset is skipped when the flag is raised.
            SourceHint.Visibility = string.IsNullOrEmpty(SourceBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            UpdateUndoButtons();
            if (_suppressSourceChanged) return;
            if (_results.Count > 0 || _activeKey != null) ResetResults(); // исходник изменился — старые результаты больше не действительны
        }

        private void ClearSource_Click(object sender, RoutedEventArgs e)
        {
            // Clearing goes through the normal TextChanged path, so cached results are reset as
            // well.
            SourceBox.Text = "";
            SourceBox.Focus();
        }

        private void Result_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateUndoButtons();
            // With no active tab the text belongs to no cache entry, so nothing is stored.
            if (_suppressResultChanged || _activeKey == null) return;
            _results[_activeKey] = ResultBox.Text; // свежая правка важнее кэша — переключение туда-обратно её не сбросит
        }

        // === Добавление таба (встроенный стиль или новый с пользовательским промптом) ===
        private void AddTab_Click(object sender, RoutedEventArgs e)
        {
            // Without hidden builtins, the new-tab editor opens directly. Otherwise a menu offers
            // a new tab plus one restore item per hidden tone that exists in Builtins.
            if (_busy) return;
            var hidden = _settings?.LoadSettings()?.HiddenBuiltinTones ?? new List<string>();
            if (hidden.Count == 0) { OpenEditor(null); return; }
            var menu = new ContextMenu { Style = (Style)FindResource("TabOverflowMenu"), PlacementTarget = (Button)sender };
            var itemStyle = (Style)FindResource("TabOverflowMenuItem");
            var add = new MenuItem { Header = "Новый таб…", Style = itemStyle };
            add.Click += (_, _) => OpenEditor(null);
            menu.Items.Add(add);
            menu.Items.Add(new Separator { Style = (Style)FindResource("TabMenuSeparator") });
            foreach (var tone in hidden)
            {
                var def = Builtins.FirstOrDefault(x => x.Tone == tone);
                if (def == null) continue;
                var item = new MenuItem { Header = "Показать: " + def.Title, Style = itemStyle };
                // foreach gives each iteration its own tone variable, so each item restores its
                // own tone.
                item.Click += (_, _) => RestoreHiddenBuiltin(tone);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Switches the shared modal into custom-tab mode: the name row and rule checkboxes are
        /// shown, and delete is offered only when editing an existing tab. Focus goes to the name
        /// box when it is empty, otherwise to the prompt.
        /// </summary>
        private void OpenEditor(TabDef tab)
        {
            _editingTab = tab;
            _editingBuiltin = false;
            ToggleOriginalBtn.Visibility = Visibility.Collapsed;
            ModalTitle.Text = tab == null ? "Новый таб" : $"Таб «{tab.Title}»";
            NameRow.Visibility = Visibility.Visible;
            RulesPanel.Visibility = Visibility.Visible;
            EditNameBox.Text = tab?.Title ?? "";
            EditPromptBox.Text = tab?.Prompt ?? "";
            PromptWatermark.Text = "Промпт для обработки исходного текста. Например: «Переведи на английский, сохрани термины» " +
                                   "или подробная инструкция на несколько абзацев — как удобно.";
            // A new tab starts with both rules checked.
            RuleSameLanguageBox.IsChecked = tab?.SameLanguage ?? true;
            RuleDontChangeMeaningBox.IsChecked = tab?.DontChangeMeaning ?? true;
            ModalDeleteBtn.Content = "Удалить таб";
            ModalDeleteBtn.Visibility = tab == null ? Visibility.Collapsed : Visibility.Visible;
            ModalOverlay.Visibility = Visibility.Visible;
            UpdateEditorWatermarks();
            (string.IsNullOrEmpty(EditNameBox.Text) ? EditNameBox : EditPromptBox).Focus();
        }

        // Редактор промпта встроенного таба: текст дефолтного (или уже переопределённого) промпта,
        // с заменой целиком.
        private async void OpenBuiltinEditor(TabDef tab)
        {
            // Builtin mode hides the name and rules. The delete button becomes a reset and appears
            // only when an override exists.
            _editingTab = tab;
            _editingBuiltin = true;
            ModalTitle.Text = $"Промпт «{tab.Title}»";
            NameRow.Visibility = Visibility.Collapsed;
            RulesPanel.Visibility = Visibility.Collapsed;
            ModalDeleteBtn.Content = "Восстановить по умолчанию";
            ModalDeleteBtn.Visibility = tab.Prompt != null ? Visibility.Visible : Visibility.Collapsed;
            ModalOverlay.Visibility = Visibility.Visible;

            // Сначала показываем английский промпт (переопределение или дефолт); перевод на язык интерфейса
            // берётся из кэша или запрашивается и кэшируется по английскому тексту.
            var english = tab.Prompt ?? (BuiltinTonePromptDefaults.Values.TryGetValue(tab.Tone, out var defaultPrompt) ? defaultPrompt : "");
            EditPromptBox.Text = english;
            _editingBuiltinBoxIsEnglish = true;
            ToggleOriginalBtn.Visibility = Visibility.Collapsed;

            // For English, or for a language without a known display name, the English prompt is
            // shown directly and no translation is requested.
            var uiLang = _settings?.LoadSettings()?.InterfaceLanguage ?? "en";
            if (uiLang == "en" || !BuiltinTonePromptDefaults.InterfaceLanguageNames.TryGetValue(uiLang, out var targetLang))
            {
                PromptWatermark.Text = $"Промпт стиля «{tab.Title}» — можно редактировать целиком, вплоть до полной замены.";
                UpdateEditorWatermarks();
                EditPromptBox.Focus();
                return;
            }

            var settings = _settings?.LoadSettings();
            // The cache key includes the English text, so editing an override makes old
            // translations unreachable instead of stale.
            var cacheKey = BuiltinTonePromptDefaults.CacheKey(tab.Tone, uiLang, english);
            if (settings != null && settings.BuiltinTonePromptTranslationCache.TryGetValue(cacheKey, out var cached))
            {
                EditPromptBox.Text = cached;
                _editingBuiltinBoxIsEnglish = false;
                PromptWatermark.Text = $"Промпт стиля «{tab.Title}» (переведено автоматически) — можно редактировать; при сохранении переведётся обратно на английский.";
                ToggleOriginalBtn.Content = "Показать оригинал (EN)";
                ToggleOriginalBtn.Visibility = Visibility.Visible;
                UpdateEditorWatermarks();
                EditPromptBox.Focus();
                return;
            }

            PromptWatermark.Text = $"Перевожу промпт «{tab.Title}» на язык интерфейса…";
            // The box is disabled during the request, so the user cannot type text that the
            // translation would then overwrite.
            EditPromptBox.IsEnabled = false;
            UpdateEditorWatermarks();
            var translated = await _translate(english, targetLang, true);
            EditPromptBox.IsEnabled = true;
            if (!ReferenceEquals(_editingTab, tab) || !_editingBuiltin) return; // за время перевода редактор закрыли или открыли другой таб — поле больше не обновляем
            // A translation equal to the input is handled like a failure, and the English text
            // stays in place.
            if (translated != null && translated != english)
            {
                EditPromptBox.Text = translated;
                _editingBuiltinBoxIsEnglish = false;
                PromptWatermark.Text = $"Промпт стиля «{tab.Title}» (переведено автоматически) — можно редактировать; при сохранении переведётся обратно на английский.";
                ToggleOriginalBtn.Content = "Показать оригинал (EN)";
                ToggleOriginalBtn.Visibility = Visibility.Visible;
                // Кэш привязан к английскому тексту, из которого сделан перевод.
                if (settings != null)
                {
                    settings.BuiltinTonePromptTranslationCache[cacheKey] = translated;
                    _settings.SaveSettings(settings);
                }
            }
            else
            {
                PromptWatermark.Text = $"Промпт стиля «{tab.Title}» — не удалось перевести, показан оригинал на английском.";
            }
            UpdateEditorWatermarks();
            EditPromptBox.Focus();
        }

        // Переключает текст редактора между английским оригиналом и переводом. Если текст совпадает с сохранённой
        // парой оригинал/перевод — берём её из кэша, иначе переводим текущий текст.
        private async void ToggleOriginal_Click(object sender, RoutedEventArgs e)
        {
            // Requires an open builtin editor and an interface language with a known display name.
            if (_editingTab == null || !_editingBuiltin) return;
            var s = _settings?.LoadSettings();
            var uiLang = s?.InterfaceLanguage ?? "en";
            if (!BuiltinTonePromptDefaults.InterfaceLanguageNames.TryGetValue(uiLang, out var targetLang)) return;
            var current = EditPromptBox.Text ?? "";

            // Английский оригинал (переопределение или дефолт) и его кэшированный перевод.
            var tone = _editingTab.Tone;
            string cachedTranslation = null;
            var english = "";
            if (s != null)
            {
                // The English side is read from settings, not from the tab, so a temporary TabDef
                // from OpenStyleEditor resolves the same way.
                s.BuiltinToneOverrides.TryGetValue(tone, out var overrideText);
                english = overrideText ?? (BuiltinTonePromptDefaults.Values.TryGetValue(tone, out var defaultPrompt) ? defaultPrompt : "");
                var cacheKey = BuiltinTonePromptDefaults.CacheKey(tone, uiLang, english);
                s.BuiltinTonePromptTranslationCache.TryGetValue(cacheKey, out cachedTranslation);
            }

            // EN + совпадает с оригиналом → показать готовый перевод, без запроса к сети.
            if (_editingBuiltinBoxIsEnglish && current == english && cachedTranslation != null)
            {
                EditPromptBox.Text = cachedTranslation;
                _editingBuiltinBoxIsEnglish = false;
                ToggleOriginalBtn.Content = "Показать оригинал (EN)";
                return;
            }
            // Перевод + совпадает с кэшированным переводом → вернуть английский оригинал, без сети.
            if (!_editingBuiltinBoxIsEnglish && cachedTranslation != null && current == cachedTranslation)
            {
                EditPromptBox.Text = english;
                _editingBuiltinBoxIsEnglish = true;
                ToggleOriginalBtn.Content = "Показать перевод";
                return;
            }

            // Пользователь что-то изменил (или кэша нет) — переводим текущий текст в другую сторону.
            var to = _editingBuiltinBoxIsEnglish ? targetLang : "English";
            EditPromptBox.IsEnabled = false;
            ToggleOriginalBtn.IsEnabled = false;
            var translated = await _translate(current, to, true);
            EditPromptBox.IsEnabled = true;
            ToggleOriginalBtn.IsEnabled = true;
            // On failure the box keeps both its text and its language flag.
            if (translated == null) { StatusText.Text = "Не удалось перевести — попробуйте ещё раз"; return; }
            EditPromptBox.Text = translated;
            _editingBuiltinBoxIsEnglish = !_editingBuiltinBoxIsEnglish;
            ToggleOriginalBtn.Content = _editingBuiltinBoxIsEnglish ? "Показать перевод" : "Показать оригинал (EN)";
        }

        /// <summary>
        /// Clearing _editingTab and _editingBuiltin is what the async translation continuations
        /// check, so pending translations stop touching the editor once it is closed.
        /// </summary>
        private void CancelEditor()
        {
            ModalOverlay.Visibility = Visibility.Collapsed;
            _editingTab = null;
            _editingBuiltin = false;
            ToggleOriginalBtn.Visibility = Visibility.Collapsed;
        }

        private void EditorCancel_Click(object sender, RoutedEventArgs e) => CancelEditor();

        private void ModalBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CancelEditor();
            e.Handled = true;
        }

        /// <summary>
        /// In builtin mode the button resets the prompt to its default; in custom mode it deletes
        /// the tab. Both close the editor.
        /// </summary>
        private void ModalDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_editingTab == null) { CancelEditor(); return; }
            if (_editingBuiltin) SaveBuiltinOverride(_editingTab, null);
            else DeleteTab(_editingTab);
            CancelEditor();
        }

        /// <summary>overrideText == null — сброс к встроенному промпту по умолчанию.</summary>
        private void SaveBuiltinOverride(TabDef tab, string overrideText)
        {
            // The in-memory tab changes first, so the tooltip and menu label update on RenderTabs
            // even if saving fails. The tab's key and order stay the same, so PersistTabs is not
            // needed.
            tab.Prompt = overrideText;
            _results.Remove(tab.Key);  // сохранённый результат от старого промпта больше не действителен
            if (_activeKey == tab.Key) _activeKey = null;
            try
            {
                var s = _settings?.LoadSettings();
                if (s == null) return;
                if (overrideText == null) s.BuiltinToneOverrides.Remove(tab.Tone);
                else s.BuiltinToneOverrides[tab.Tone] = overrideText;
                _settings.SaveSettings(s);
            }
            catch { }
            RenderTabs();
            StatusText.Text = overrideText == null
                ? $"Промпт «{tab.Title}» сброшен к стандартному"
                : $"Промпт «{tab.Title}» сохранён";
        }

        /// <summary>
        /// Two modes share this handler: builtin prompts are stored in English as overrides, while
        /// custom tabs are created or renamed and then persisted.
        /// </summary>
        private async void EditorSave_Click(object sender, RoutedEventArgs e)
        {
            if (_editingBuiltin)
            {
                if (_editingTab == null) { CancelEditor(); return; }
                var overrideText = EditPromptBox.Text?.Trim() ?? "";
                // A trimmed empty prompt is rejected and the editor stays open.
                if (string.IsNullOrWhiteSpace(overrideText)) { StatusText.Text = "Промпт не может быть пустым"; return; }
                // Промпт хранится на английском — перевод перед сохранением переводится обратно.
                string toSave;
                if (_editingBuiltinBoxIsEnglish)
                {
                    toSave = overrideText;
                }
                else
                {
                    EditorSaveBtn.IsEnabled = false;
                    StatusText.Text = "Перевожу на английский перед сохранением…";
                    var tab = _editingTab;
                    // The tab was captured before this await and is compared afterwards, because
                    // the editor may have been closed or reopened meanwhile.
                    var translatedBack = await _translate(overrideText, "English", true);
                    EditorSaveBtn.IsEnabled = true;
                    if (!ReferenceEquals(_editingTab, tab) || !_editingBuiltin) { StatusText.Text = ""; return; } // за время перевода редактор закрыли или открыли другой таб — не сохраняем
                    if (translatedBack == null) { StatusText.Text = "Не удалось перевести на английский — попробуйте ещё раз"; return; }
                    toSave = translatedBack;
                    StatusText.Text = "";
                }
                // Совпадает с дефолтом — сохраняем как null (сброс), чтобы поведение и индикатор в меню оставались прежними.
                var isDefault = BuiltinTonePromptDefaults.Values.TryGetValue(_editingTab.Tone, out var builtin)
                    && toSave == builtin.Trim();
                // Text typed in English is already trimmed and the default is trimmed before the
                // comparison, so an English prompt that differs from the default only by
                // surrounding whitespace is stored as null.
                SaveBuiltinOverride(_editingTab, isDefault ? null : toSave);
                CancelEditor();
                return;
            }

            var prompt = EditPromptBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(prompt)) { StatusText.Text = "Впишите промпт для таба"; return; }
            var name = EditNameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                // Example: an unnamed 30-character prompt becomes a tab named after its first 20
                // characters plus an ellipsis. Prompts of 20 characters or fewer are used whole.
                name = prompt.Length > 20 ? prompt.Substring(0, 20) + "…" : prompt;
            }
            // Names must be unique, ignoring case, because the key is built from the name. The tab
            // being edited is excluded, so it can keep its own name.
            if (_tabs.Any(t => t != _editingTab && string.Equals(t.Title, name, StringComparison.OrdinalIgnoreCase)))
            {
                StatusText.Text = $"Таб «{name}» уже есть — выберите другое имя";
                return;
            }
            var sameLanguage = RuleSameLanguageBox.IsChecked ?? true;
            var dontChangeMeaning = RuleDontChangeMeaningBox.IsChecked ?? false;
            if (_editingTab == null)
            {
                var newTab = new TabDef { Key = "custom:" + name, Title = name, Prompt = prompt, IsCustom = true, SameLanguage = sameLanguage, DontChangeMeaning = dontChangeMeaning };
                _tabs.Add(newTab);
                // Новые не сразу активируются — пользователь сам жмёт на таб после сохранения.
            }
            else
            {
                // Key and title change together. The old key's result is removed, and PersistTabs
                // below stores the new key in the order.
                _results.Remove(_editingTab.Key);   // результат по прежнему промпту больше не действителен
                if (_activeKey == _editingTab.Key) _activeKey = null;
                _editingTab.Title = name;
                _editingTab.Key = "custom:" + name;
                _editingTab.Prompt = prompt;
                _editingTab.SameLanguage = sameLanguage;
                _editingTab.DontChangeMeaning = dontChangeMeaning;
            }
            PersistTabs();
            RenderTabs();
            CancelEditor();
            StatusText.Text = $"Таб «{name}» сохранён";
        }

        private void Editor_TextChanged(object sender, TextChangedEventArgs e) => UpdateEditorWatermarks();

        /// <summary>
        /// Each watermark shows only while its box is empty; this runs on editor text changes and
        /// after each editor fill.
        /// </summary>
        private void UpdateEditorWatermarks()
        {
            NameWatermark.Visibility = string.IsNullOrEmpty(EditNameBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            PromptWatermark.Visibility = string.IsNullOrEmpty(EditPromptBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        // === Действие ===
        private void SetBusy(bool busy)
        {
            // While busy, the result area shows the spinner and ResultBox is hidden. On return,
            // the hint reappears only if no result was shown.
            _busy = busy;
            if (busy)
            {
                StatusText.Text = "";
                ResultHint.Visibility = Visibility.Collapsed;
                // На время обработки вместо результата — компактный спиннер с надписью.
                ResultBox.Visibility = Visibility.Collapsed;
                ProcessingPanel.Visibility = Visibility.Visible;
                // One full turn takes 0.9 seconds and repeats until SetBusy(false) removes the
                // animation by passing null.
                var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, spin);
            }
            else
            {
                SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
                ProcessingPanel.Visibility = Visibility.Collapsed;
                if (ResultBox.Visibility != Visibility.Visible) ResultHint.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Empty or whitespace results are not passed on. The window closes before _onReplace runs.
        /// </summary>
        private void Replace_Click(object sender, RoutedEventArgs e)
        {
            var text = ResultBox.Text;
            if (string.IsNullOrWhiteSpace(text)) return;
            Close();
            _onReplace(text);
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button label reports whether the clipboard write succeeded; ShowResult and
                // ResetResults restore it.
                CopyBtn.Content = ClipboardCopyService.TryCopyText(ResultBox.Text) ? "Скопировано" : "Не скопировано";
            }
            catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        // === Ресайз за края/угол окна: окно без рамки (WindowStyle=None) — без хит-теста ресайза оно вовсе не тянется. ===
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook is attached once the native window handle exists, which OnSourceInitialized
            // provides.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(ResizeHook);
        }

        private IntPtr ResizeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Every other message passes through unhandled.
            if (msg != 0x0084 /* WM_NCHITTEST */) return IntPtr.Zero;
            // Screen coordinates are the signed low and high 16-bit words of lParam. The short
            // cast keeps coordinates negative on monitors left of or above the primary one.
            var x = (short)(lParam.ToInt64() & 0xFFFF);
            var y = (short)(lParam.ToInt64() >> 16 & 0xFFFF);
            var pt = PointFromScreen(new Point(x, y));
            var width = ActualWidth;
            var height = ActualHeight;
            var onLeft = pt.X <= ResizeBorder;
            var onRight = pt.X >= width - ResizeBorder;
            var onTop = pt.Y <= ResizeBorder;
            var onBottom = pt.Y >= height - ResizeBorder;
            // Points away from all edges fall through to the default hit test, so the window
            // interior behaves normally.
            if (!(onLeft || onRight || onTop || onBottom)) return IntPtr.Zero;

            // Corners are tested before single edges, so a point within ResizeBorder of both the
            // top and left edges resizes diagonally.
            var hit = (onTop && onLeft) ? 13 : (onTop && onRight) ? 14 : (onBottom && onLeft) ? 16 : (onBottom && onRight) ? 17
                      : onLeft ? 10 : onRight ? 11 : onTop ? 12 : 15;
            // Setting handled to true makes the returned code replace the default hit-test result.
            handled = true;
            return new IntPtr(hit);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            try
            {
                // Runs on every size change, so the latest size is already stored when the window
                // closes. The constructor applies it later only if it meets the minimums.
                var s = _settings?.LoadSettings();
                if (s == null) return;
                s.PostProcessWindowWidth = Width;
                s.PostProcessWindowHeight = Height;
                _settings.SaveSettings(s);
            }
            catch { }
        }
    }
}

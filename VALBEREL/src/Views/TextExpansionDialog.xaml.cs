/*
 * A WPF window for creating or editing a TextExpansionItem: a trigger, its expanded text, an
 * optional separate Windows text, a description and two flags. A caller may first pass an existing
 * item to SetItem, which fills the controls and puts the dialog in edit mode. Save checks the
 * fields, maps the two text boxes to shared and Windows text through SplitTexts, and builds a new
 * item in Result before closing with DialogResult true. Checkbox and trigger changes keep the
 * second text box, its labels and the alternate-layout preview in step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VALBEREL.Models;

namespace VALBEREL.Views
{
    public partial class TextExpansionDialog : Window
    {
        /// <summary>
        /// Null means create mode; once SetItem stores an item, Save copies its Id and usage
        /// statistics into the new Result.
        /// </summary>
        private TextExpansionItem? _editingItem;
        /// <summary>
        /// Only the two text boxes' GotFocus handlers change this, so clicking a variable button
        /// leaves it on the last text box the user worked in.
        /// </summary>
        private TextBox? _lastFocusedText; // Для отслеживания, в какое поле вставлять переменную

        /// <summary>
        /// Stays null unless Save passes every check; it is always a new object, never the item
        /// given to SetItem.
        /// </summary>
        public TextExpansionItem? Result { get; private set; }

        public TextExpansionDialog()
        {
            InitializeComponent();

            // Запоминаем последнее поле с фокусом для корректной вставки переменных
            Loaded += (_, _) =>
            {
                ExpandedTextInput.GotFocus += (s, _) => _lastFocusedText = ExpandedTextInput;
                MacTextInput.GotFocus += (s, _) => _lastFocusedText = MacTextInput;
                // Until either box gets focus, variables go into the main text box.
                _lastFocusedText = ExpandedTextInput;
            };
        }

        /// <summary>
        /// Sets edit mode and loads the item's fields into the controls; Result is only built
        /// later, in Save.
        /// </summary>
        public void SetItem(TextExpansionItem item)
        {
            _editingItem = item;
            DialogTitle.Text = TryFindResource("TextExpansion_DialogTitleEdit") as string ?? "Edit text expansion";
            TriggerInput.Text = item.Trigger;

            // Windows-override включён, если у записи задан ExpandedTextWindows.
            var winText = item.ExpandedTextWindows ?? "";
            // A null or empty ExpandedTextWindows means no override; Save writes "" when the
            // override is off, so an item saved that way reopens unchecked.
            var hasWindowsOverride = !string.IsNullOrEmpty(winText);
            UseMacTextCheckbox.IsChecked = hasWindowsOverride;

            // With the override on, the first box shows the Windows text and the second box shows
            // the shared text; with it off, both boxes start with the shared text.
            ExpandedTextInput.Text = hasWindowsOverride ? winText : item.ExpandedText;
            MacTextInput.Text = item.ExpandedText;
            UpdateMacTextVisibility();

            DescriptionInput.Text = item.Description ?? "";
            MatchBothLayoutsCheckbox.IsChecked = item.MatchBothLayouts;
            IsEnabledCheckbox.IsChecked = item.IsEnabled;

            UpdateAlternateTriggerPreview();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single click drags the window, so double clicks on the title bar skip
            // DragMove.
            if (e.ClickCount == 1)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Проверяем обязательные поля
            var trigger = TriggerInput.Text.Trim();
            var expandedText = ExpandedTextInput.Text; // НЕ trim - сохраняем переносы

            if (string.IsNullOrWhiteSpace(trigger))
            {
                CustomDialog.ShowInfo(this,
                    "Внимание",
                    TryFindResource("TextExpansion_ErrorTriggerEmpty") as string ?? "Триггер не может быть пустым",
                    "OK");
                TriggerInput.Focus();
                return;
            }

            // This checks the first box only; when the override is on, the shared text in the
            // second box is checked separately below.
            if (string.IsNullOrWhiteSpace(expandedText))
            {
                CustomDialog.ShowInfo(this,
                    "Внимание",
                    TryFindResource("TextExpansion_ErrorTextEmpty") as string ?? "Текст подстановки не может быть пустым",
                    "OK");
                ExpandedTextInput.Focus();
                return;
            }

            // With the override off, mainText is the first box and windowsText is ""; with it on,
            // the boxes swap roles, so the shared text comes from the second box.
            var (mainText, windowsText) = SplitTexts();

            // Без Windows-override обязателен хотя бы общий текст (он и есть fallback/macOS-версия)
            if (string.IsNullOrWhiteSpace(mainText))
            {
                CustomDialog.ShowInfo(this,
                    "Внимание",
                    TryFindResource("TextExpansion_ErrorMacTextEmpty") as string ?? "Текст для macOS не может быть пустым — он общий и используется как запасной",
                    "OK");
                MacTextInput.Focus();
                return;
            }

            // Edit mode keeps Id, CreatedAt, LastUsedAt and UsageCount from the original item, so
            // editing does not reset usage statistics; create mode leaves them unset.
            if (_editingItem != null)
            {
                // Режим редактирования
                Result = new TextExpansionItem
                {
                    Id = _editingItem.Id,
                    Trigger = trigger,
                    ExpandedText = mainText,
                    ExpandedTextWindows = windowsText,
                    Description = string.IsNullOrWhiteSpace(DescriptionInput.Text) ? null : DescriptionInput.Text.Trim(),
                    MatchBothLayouts = MatchBothLayoutsCheckbox.IsChecked ?? false,
                    IsEnabled = IsEnabledCheckbox.IsChecked ?? false,
                    // Сохраняем статистику при редактировании
                    CreatedAt = _editingItem.CreatedAt,
                    LastUsedAt = _editingItem.LastUsedAt,
                    UsageCount = _editingItem.UsageCount
                };
            }
            else
            {
                // Режим создания
                Result = new TextExpansionItem
                {
                    Trigger = trigger,
                    ExpandedText = mainText,
                    ExpandedTextWindows = windowsText,
                    Description = string.IsNullOrWhiteSpace(DescriptionInput.Text) ? null : DescriptionInput.Text.Trim(),
                    MatchBothLayouts = MatchBothLayoutsCheckbox.IsChecked ?? false,
                    IsEnabled = IsEnabledCheckbox.IsChecked ?? false
                };
            }

            // Callers read Result only after a true DialogResult; both Close and Cancel set it to
            // false and leave Result null.
            DialogResult = true;
            Close();
        }

        private void InsertVariable_Click(object sender, RoutedEventArgs e)
        {
            // A variable comes from the clicked button's Tag string. It goes into the second box
            // only if that box is visible and was last focused; in every other case it goes into
            // the first box.
            if (sender is Button button && button.Tag is string variable)
            {
                // Вставляем в активное поле текста
                TextBox targetInput = (MacTextInput != null && MacTextInput.Visibility == Visibility.Visible && _lastFocusedText == MacTextInput)
                    ? MacTextInput
                    : ExpandedTextInput;

                // The variable goes in at the caret and the caret moves past it: with caret 4 and
                // a six-character variable, the caret ends at 10.
                int caretIndex = targetInput.CaretIndex;
                targetInput.Text = targetInput.Text.Insert(caretIndex, variable);
                targetInput.CaretIndex = caretIndex + variable.Length;
                targetInput.Focus();
            }
        }

        private void TriggerInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateAlternateTriggerPreview();
        }

        private void MatchBothLayouts_Changed(object sender, RoutedEventArgs e)
        {
            UpdateAlternateTriggerPreview();
        }

        private void UseMacText_Changed(object sender, RoutedEventArgs e)
        {
            // Защита от вызова во время InitializeComponent (до создания контролов)
            if (UseMacTextCheckbox == null || MacTextInput == null || ExpandedTextInput == null)
                return;

            if (UseMacTextCheckbox.IsChecked == true)
            {
                // Инициализируем MacTextInput текстом из ExpandedTextInput, если он пустой
                if (string.IsNullOrEmpty(MacTextInput.Text))
                {
                    // When the override is switched on, an empty second box is seeded with the
                    // first box's text, so the shared text starts equal to what the user typed.
                    MacTextInput.Text = ExpandedTextInput.Text;
                }
                // Показываем поле MacTextInput
                UpdateMacTextVisibility();
                MacTextInput.Focus();
            }
            else
            {
                // Скрываем MacTextInput, ExpandedTextInput становится единственным полем
                UpdateMacTextVisibility();
                ExpandedTextInput.Focus();
            }
        }

        private void UpdateMacTextVisibility()
        {
            // Защита от вызова во время InitializeComponent
            if (UseMacTextCheckbox == null || MacTextInput == null || MacTextLabel == null || PrimaryTextLabel == null)
                return;

            // Unchecked collapses the second box and its label, so SplitTexts and Save use the
            // first box alone.
            var isEnabled = UseMacTextCheckbox.IsChecked == true;
            var visibility = isEnabled ? Visibility.Visible : Visibility.Collapsed;
            MacTextInput.Visibility = visibility;
            MacTextLabel.Visibility = visibility;
            // Первый textarea: «Для Windows» если включён доп. текст для mac, иначе просто «Текст подстановки»
            PrimaryTextLabel.Text = isEnabled
                ? (TryFindResource("TextExpansion_TextForWindows") as string ?? "Текст для Windows")
                : (TryFindResource("TextExpansion_ExpandedText") as string ?? "Текст подстановки");
        }

        /// <summary>
        /// (mainText, windowsOverride).
        /// Без Windows-override: mainText — содержимое ExpandedTextInput, windows = "".
        /// С Windows-override: ExpandedTextInput → Windows, MacTextInput → mainText (общий/запасной).
        /// </summary>
        private (string mainText, string windowsText) SplitTexts()
        {
            // Reads the checkbox state at save time, so a second box that is now hidden is ignored
            // even if it still holds text.
            var hasWindowsOverride = UseMacTextCheckbox?.IsChecked == true;
            var expanded = ExpandedTextInput?.Text ?? "";

            if (!hasWindowsOverride)
            {
                return (expanded, "");
            }

            // The second box supplies the shared text that Save requires to be non-blank.
            var mac = MacTextInput?.Text ?? "";
            return (mac, expanded);
        }

        private void UpdateAlternateTriggerPreview()
        {
            if (TriggerInput == null || MatchBothLayoutsCheckbox == null || AlternateTriggerText == null)
                return;

            var trigger = TriggerInput.Text.Trim();

            // A preview is shown only when layout matching is on and the trimmed trigger is not
            // empty.
            if (MatchBothLayoutsCheckbox.IsChecked == true && !string.IsNullOrEmpty(trigger))
            {
                var alternateTrigger = TextExpansionItem.GetAlternateLayout(trigger);
                // If the alternate form equals the trigger, showing it would add nothing, so the
                // preview is hidden.
                if (alternateTrigger != trigger)
                {
                    var prefix = TryFindResource("TextExpansion_AlternateTrigger") as string ?? "Alternate trigger:";
                    AlternateTriggerText.Text = $"{prefix} {alternateTrigger}";
                    AlternateTriggerText.Visibility = Visibility.Visible;
                }
                else
                {
                    AlternateTriggerText.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                AlternateTriggerText.Visibility = Visibility.Collapsed;
            }
        }
    }
}

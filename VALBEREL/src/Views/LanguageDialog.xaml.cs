/*
 * Lets the user pick one interface language and one speech recognition language from two lists
 * that are built in code rather than in XAML. The constructor fills InterfaceLanguageList and
 * RecognitionLanguageList with one clickable row per language. Each row holds a flag, a name and a
 * RadioButton, and checking the radio writes the row's tag into SelectedInterfaceLanguage or
 * SelectedRecognitionLanguage. A caller can then call SetCurrentLanguages to pre-check the rows
 * matching stored values, show the dialog, and read both properties when DialogResult is true.
 * Interface tags are short codes such as "ru", while recognition tags are native names such as
 * "Русский".
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VALBEREL.Views
{
    /// <summary>
    /// Диалог выбора языков: интерфейса и распознавания речи
    /// </summary>
    public partial class LanguageDialog : Window
    {
        /// <summary>
        /// These defaults stand until a radio is checked; each must match the tag format of its
        /// list (a code here, a native name below) or no row corresponds to it.
        /// </summary>
        public string SelectedInterfaceLanguage { get; private set; } = "ru";
        public string SelectedRecognitionLanguage { get; private set; } = "Русский";

        /// <summary>
        /// Updated both by the radios' Checked handler and by SelectRadioInBorder, so each holds
        /// the last radio checked in its group.
        /// </summary>
        private RadioButton? _selectedInterfaceRadio;
        private RadioButton? _selectedRecognitionRadio;

        /// <summary>
        /// Список доступных языков интерфейса
        /// </summary>
        private readonly List<(string Code, string Flag, string Name)> _interfaceLanguages = new()
        {
            ("en", "🇺🇸", "English"),
            ("es", "🇪🇸", "Español"),
            ("zh", "🇨🇳", "中文"),
            ("hi", "🇮🇳", "हिन्दी"),
            ("ar", "🇸🇦", "العربية"),
            ("pt", "🇧🇷", "Português"),
            ("ru", "🇷🇺", "Русский"),
            ("ja", "🇯🇵", "日本語"),
            ("de", "🇩🇪", "Deutsch"),
            ("fr", "🇫🇷", "Français"),
            ("ko", "🇰🇷", "한국어"),
            ("it", "🇮🇹", "Italiano"),
            ("tr", "🇹🇷", "Türkçe"),
            ("pl", "🇵🇱", "Polski"),
            ("uk", "🇺🇦", "Українська")
        };

        /// <summary>
        /// Список доступных языков распознавания
        /// Показывается родной язык первым, затем английский (если отличается)
        /// </summary>
        private readonly List<(string Code, string Flag, string EnglishName, string NativeName)> _recognitionLanguages = new()
        {
            ("ru", "🇷🇺", "Russian", "Русский"),
            ("en", "🇺🇸", "English", "English"),
            ("es", "🇪🇸", "Spanish", "Español"),
            ("de", "🇩🇪", "German", "Deutsch"),
            ("fr", "🇫🇷", "French", "Français"),
            ("it", "🇮🇹", "Italian", "Italiano"),
            ("pt", "🇧🇷", "Portuguese", "Português"),
            ("zh", "🇨🇳", "Chinese", "中文"),
            ("ja", "🇯🇵", "Japanese", "日本語"),
            ("ko", "🇰🇷", "Korean", "한국어"),
            ("ar", "🇸🇦", "Arabic", "العربية"),
            ("hi", "🇮🇳", "Hindi", "हिन्दी"),
            ("tr", "🇹🇷", "Turkish", "Türkçe"),
            ("pl", "🇵🇱", "Polish", "Polski"),
            ("uk", "🇺🇦", "Ukrainian", "Українська")
        };

        public LanguageDialog()
        {
            // Must run before the load calls, because they add rows to the list panels that the
            // XAML creates.
            InitializeComponent();
            LoadInterfaceLanguages();
            LoadRecognitionLanguages();
        }

        /// <summary>
        /// Установить текущие языки
        /// </summary>
        public void SetCurrentLanguages(string interfaceLanguage, string recognitionLanguage)
        {
            // Assigned before the search, so an unknown code such as "xx" is still kept as the
            // result even though no row gets checked.
            SelectedInterfaceLanguage = interfaceLanguage;

            // Миграция: преобразуем старые значения языка распознавания в новый формат (родное название)
            string migratedRecognitionLanguage = MigrateRecognitionLanguage(recognitionLanguage);
            // For example, a stored "russian" matches "Russian" case-insensitively and becomes
            // "Русский", which is the tag on the Russian row.
            SelectedRecognitionLanguage = migratedRecognitionLanguage;

            // Найти и выделить текущие языки
            foreach (var child in InterfaceLanguageList.Children)
            {
                // Tag holds the code string passed to CreateLanguageItem. Checking a radio raises
                // its Checked handler, which writes the same value back to the property.
                if (child is Border border && border.Tag?.ToString() == interfaceLanguage)
                {
                    SelectRadioInBorder(border, ref _selectedInterfaceRadio);
                }
            }

            foreach (var child in RecognitionLanguageList.Children)
            {
                // The comparison uses the migrated value, because recognition rows are tagged with
                // native names rather than English names or codes.
                if (child is Border border && border.Tag?.ToString() == migratedRecognitionLanguage)
                {
                    SelectRadioInBorder(border, ref _selectedRecognitionRadio);
                }
            }
        }

        /// <summary>
        /// Мигрирует старый формат языка распознавания в новый
        /// </summary>
        private string MigrateRecognitionLanguage(string language)
        {
            // Словарь миграции: английское название → родное название
            var migrationMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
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

            // The lookup ignores case, and "English" maps to itself. Values already in native
            // form, such as "Deutsch", find no key and are returned unchanged. A null argument
            // makes TryGetValue throw ArgumentNullException.
            if (migrationMap.TryGetValue(language, out string? migratedValue))
            {
                return migratedValue;
            }

            // Если не нужно мигрировать, возвращаем как есть
            return language;
        }

        /// <summary>
        /// Выделить радиокнопку внутри Border
        /// </summary>
        private void SelectRadioInBorder(Border border, ref RadioButton? selectedRadio)
        {
            // Relies on the layout built by CreateLanguageItem: a Border wrapping a Grid whose
            // only RadioButton sits in the last column. Setting IsChecked also unchecks the other
            // radios in its GroupName.
            if (border.Child is Grid grid)
            {
                foreach (var child in grid.Children)
                {
                    if (child is RadioButton radio)
                    {
                        radio.IsChecked = true;
                        selectedRadio = radio;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Загрузка языков интерфейса
        /// </summary>
        private void LoadInterfaceLanguages()
        {
            foreach (var (code, flag, name) in _interfaceLanguages)
            {
                // No secondary text is passed, so only the native name shows. The tag is the code,
                // and the "InterfaceLanguages" group keeps these radios separate from the
                // recognition ones.
                var item = CreateLanguageItem(flag, name, null, code, "InterfaceLanguages", true);
                InterfaceLanguageList.Children.Add(item);
            }
        }

        /// <summary>
        /// Загрузка языков распознавания
        /// </summary>
        private void LoadRecognitionLanguages()
        {
            foreach (var (code, flag, englishName, nativeName) in _recognitionLanguages)
            {
                // The tag is the native name rather than the code, so SelectedRecognitionLanguage
                // ends up holding strings such as "Español". The English name appears as a second
                // line.
                var item = CreateLanguageItem(flag, nativeName, englishName, nativeName, "RecognitionLanguages", false);
                RecognitionLanguageList.Children.Add(item);
            }
        }

        /// <summary>
        /// Создать элемент списка языков
        /// </summary>
        private Border CreateLanguageItem(string flag, string primaryText, string? secondaryText, string tag, string groupName, bool isInterface)
        {
            var border = new Border
            {
                Background = (Brush)FindResource("BgTertiaryBrush"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Tag = tag
            };

            var grid = new Grid();
            // There are four columns: the flag sized to content, a fixed 12-unit gap, the name
            // block taking the remaining width, and the radio sized to content.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Флаг
            var flagText = new TextBlock
            {
                Text = flag,
                FontSize = 24,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(flagText, 0);
            grid.Children.Add(flagText);

            // Текст (название языка)
            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var primaryTextBlock = new TextBlock
            {
                Text = primaryText,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = (Brush)FindResource("TextPrimaryBrush")
            };
            textPanel.Children.Add(primaryTextBlock);

            // The subtitle is skipped when it is empty or identical to the title. For example, the
            // English row has "English"/"English", so it shows a single line.
            if (!string.IsNullOrEmpty(secondaryText) && secondaryText != primaryText)
            {
                var secondaryTextBlock = new TextBlock
                {
                    Text = secondaryText,
                    FontSize = 12,
                    Foreground = (Brush)FindResource("TextMutedBrush")
                };
                textPanel.Children.Add(secondaryTextBlock);
            }

            Grid.SetColumn(textPanel, 2);
            grid.Children.Add(textPanel);

            // Радиокнопка
            var radioButton = new RadioButton
            {
                VerticalAlignment = VerticalAlignment.Center,
                GroupName = groupName
            };
            // The closure captures isInterface and tag, so each row writes its own tag into the
            // property of its own list.
            radioButton.Checked += (s, e) =>
            {
                if (isInterface)
                {
                    _selectedInterfaceRadio = radioButton;
                    SelectedInterfaceLanguage = tag;
                }
                else
                {
                    _selectedRecognitionRadio = radioButton;
                    SelectedRecognitionLanguage = tag;
                }
            };

            Grid.SetColumn(radioButton, 3);
            grid.Children.Add(radioButton);

            border.Child = grid;

            // Клик по элементу = выбор
            border.MouseLeftButtonDown += (s, e) =>
            {
                radioButton.IsChecked = true;
            };

            return border;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left mouse button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult leaves the Selected properties in place, and a caller that
            // checks the result ignores them. The close button and the cancel button behave
            // identically.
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
            // A true result signals the caller that SelectedInterfaceLanguage and
            // SelectedRecognitionLanguage hold the user's choice.
            DialogResult = true;
            Close();
        }
    }
}

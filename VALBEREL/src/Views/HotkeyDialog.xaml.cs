using System.Windows;
using System.Windows.Input;

namespace VALBEREL.Views
{
    /// <summary>
    /// Выбор горячей клавиши: запоминает последнее нажатое сочетание (одиночный модификатор — тоже клавиша).
    /// </summary>
    public partial class HotkeyDialog : Window
    {
        public Key SelectedKey { get; private set; }
        public ModifierKeys SelectedModifiers { get; private set; }

        public HotkeyDialog()
        {
            InitializeComponent();
        }

        public void SetCurrentHotkey(Key key, ModifierKeys modifiers)
        {
            SelectedKey = key;
            SelectedModifiers = modifiers;
            ShowHotkey();
        }

        // Все клавиши идут в сочетание (и Enter/Esc), поэтому окно закрывается только кнопками
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool isModifier = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
            SelectedKey = key;
            SelectedModifiers = isModifier ? ModifierKeys.None : Keyboard.Modifiers;
            ShowHotkey();
        }

        private void ShowHotkey()
        {
            HotkeyText.Text = SelectedKey == Key.None ? "Не назначена" : MainWindow.FormatHotkey(SelectedKey, SelectedModifiers);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedKey != Key.None)
                DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

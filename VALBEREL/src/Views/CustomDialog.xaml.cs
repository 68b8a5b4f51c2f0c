using System.Windows;

namespace VALBEREL.Views
{
    /// <summary>
    /// Модальное сообщение или вопрос в цветах темы, по центру окна-владельца.
    /// </summary>
    public partial class CustomDialog : Window
    {
        private CustomDialog(Window owner, string title, string message, string confirmText, string? cancelText)
        {
            InitializeComponent();
            Owner = owner;
            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;
            ConfirmButton.Content = confirmText;
            if (cancelText == null)
                CancelButton.Visibility = Visibility.Collapsed;
            else
                CancelButton.Content = cancelText;
        }

        public static void ShowInfo(Window owner, string title, string message, string buttonText)
        {
            new CustomDialog(owner, title, message, buttonText, null).ShowDialog();
        }

        /// <summary>true — пользователь подтвердил.</summary>
        public static bool ShowConfirm(Window owner, string title, string message, string confirmText, string cancelText)
        {
            return new CustomDialog(owner, title, message, confirmText, cancelText).ShowDialog() == true;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}

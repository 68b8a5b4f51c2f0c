using System.Windows;
using VALBEREL.Models;

namespace VALBEREL.Views
{
    /// <summary>
    /// Добавление и правка голосового сниппета: произнесённый Trigger заменяется на ExpandedText.
    /// </summary>
    public partial class SnippetEntryDialog : Window
    {
        public string Trigger => TriggerInput.Text.Trim();
        public string ExpandedText => ExpandedTextInput.Text;
        public string Description => DescriptionInput.Text.Trim();

        public SnippetEntryDialog()
        {
            InitializeComponent();
            Loaded += (_, _) => TriggerInput.Focus();
        }

        public SnippetEntryDialog(Snippet snippet) : this()
        {
            DialogTitle.Text = "Изменить сниппет";
            TriggerInput.Text = snippet.Trigger;
            ExpandedTextInput.Text = snippet.ExpandedText;
            DescriptionInput.Text = snippet.Description ?? "";
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (Trigger.Length == 0 || string.IsNullOrWhiteSpace(ExpandedText))
            {
                CustomDialog.ShowInfo(this, "Внимание", "Заполните фразу и текст подстановки", "OK");
                return;
            }
            DialogResult = true;
        }
    }
}

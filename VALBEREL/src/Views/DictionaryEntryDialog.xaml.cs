using System.Windows;
using VALBEREL.Models;

namespace VALBEREL.Views
{
    /// <summary>
    /// Добавление и правка слова словаря: Word — как писать, Pronunciation — как слышится.
    /// </summary>
    public partial class DictionaryEntryDialog : Window
    {
        public string Word => WordInput.Text.Trim();
        public string Pronunciation => PronunciationInput.Text.Trim();
        public string Category => CategoryCombo.Text.Trim();

        public DictionaryEntryDialog()
        {
            InitializeComponent();
            CategoryCombo.ItemsSource = DictionaryCategory.DefaultCategories;
            CategoryCombo.SelectedIndex = 0;
            Loaded += (_, _) => WordInput.Focus();
        }

        public DictionaryEntryDialog(DictionaryEntry entry) : this()
        {
            DialogTitle.Text = "Изменить слово";
            PronunciationLabel.Text = "Как слышится"; // правка сохраняет текст одним произношением
            WordInput.Text = entry.Word;
            PronunciationInput.Text = entry.Pronunciation;
            CategoryCombo.Text = entry.Category; // и категория, которой нет в списке (пришла с сервера)
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (Word.Length == 0 || Pronunciation.Length == 0 || Category.Length == 0)
            {
                CustomDialog.ShowInfo(this, "Внимание", "Заполните все поля", "OK");
                return;
            }
            DialogResult = true;
        }
    }
}

using System.Linq;
using System.Windows;
using System.Windows.Input;
using VALBEREL.Services;

namespace VALBEREL.Views;

/// <summary>
/// Окно истории буфера обмена
/// </summary>
public partial class ClipboardHistoryWindow : Window
{
    private readonly ClipboardHistoryService _historyService;

    public ClipboardHistoryWindow(ClipboardHistoryService historyService)
    {
        InitializeComponent();

        _historyService = historyService;
        _historyService.EntryAdded += OnEntryAdded;
        Closed += (s, e) => _historyService.EntryAdded -= OnEntryAdded;

        RefreshList();
    }

    private void OnEntryAdded(ClipboardEntry entry)
    {
        Dispatcher.Invoke(RefreshList);
    }

    private void RefreshList()
    {
        // Только буфер обмена (без транскрипций)
        var clipboardEntries = _historyService.History
            .Where(e => e.Source == ClipboardSource.Clipboard && !e.IsFailed)
            .ToList();

        HistoryList.ItemsSource = clipboardEntries;

        var count = clipboardEntries.Count;
        CountText.Text = count switch
        {
            0 => "нет записей",
            _ when count % 10 == 1 && count % 100 != 11 => $"{count} запись",
            _ when count % 10 is >= 2 and <= 4 && count % 100 is not (>= 12 and <= 14) => $"{count} записи",
            _ => $"{count} записей"
        };

        EmptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HistoryList.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CopySelectedEntry()
    {
        if (HistoryList.SelectedItem is ClipboardEntry entry)
        {
            _historyService.SetClipboard(entry);
        }
    }

    private void HistoryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        CopySelectedEntry();
    }

    private void HistoryList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CopySelectedEntry();
            e.Handled = true;
        }
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        var result = CustomDialog.ShowConfirm(this, "Очистить историю",
            "Очистить историю буфера обмена?", "Очистить", "Отмена");

        if (result)
        {
            _historyService.Clear();
            RefreshList();
        }
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        CopySelectedEntry();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        _historyService.EntryAdded -= OnEntryAdded;
        base.OnClosed(e);
    }
}

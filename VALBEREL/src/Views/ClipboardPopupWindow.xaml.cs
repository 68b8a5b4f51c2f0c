using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using VALBEREL.Services;

namespace VALBEREL.Views;

/// <summary>
/// Всплывающее окно истории распознавания голоса рядом с таскбаром
/// </summary>
public partial class ClipboardPopupWindow : Window
{
    private enum TaskbarPosition { Left, Top, Right, Bottom, Unknown }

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

    [DllImport("shell32.dll")]
    private static extern IntPtr SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

    private const uint ABM_GETTASKBARPOS = 0x00000005;
    private const uint ABE_LEFT = 0;
    private const uint ABE_TOP = 1;
    private const uint ABE_RIGHT = 2;
    private const uint ABE_BOTTOM = 3;

    private static (TaskbarPosition Position, RECT Rect) GetTaskbarInfo()
    {
        var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>() };
        var result = SHAppBarMessage(ABM_GETTASKBARPOS, ref data);

        if (result == IntPtr.Zero)
        {
            // Таскбар не найден — считаем, что он внизу: его верх там, где кончается рабочая область
            return (TaskbarPosition.Bottom, new RECT { Top = System.Windows.Forms.SystemInformation.WorkingArea.Bottom });
        }

        var position = data.uEdge switch
        {
            ABE_LEFT => TaskbarPosition.Left,
            ABE_TOP => TaskbarPosition.Top,
            ABE_RIGHT => TaskbarPosition.Right,
            ABE_BOTTOM => TaskbarPosition.Bottom,
            _ => TaskbarPosition.Unknown
        };

        return (position, data.rc);
    }

    private readonly ClipboardHistoryService _historyService;
    private bool _isShowing;
    private DateTime _lastHideTime = DateTime.MinValue;
    private const int REOPEN_BLOCK_MS = 500; // Блокировка повторного открытия

    public bool IsShowing => _isShowing;

    public event Action<string>? RetryRequested;

    public ClipboardPopupWindow(ClipboardHistoryService historyService)
    {
        InitializeComponent();
        _historyService = historyService;
    }

    public void HidePopup()
    {
        if (_isShowing)
        {
            _isShowing = false;
            _lastHideTime = DateTime.Now;
            Hide();
        }
    }

    public void ShowAtPosition(int x, int y)
    {
        // Блокируем повторное открытие в течение REOPEN_BLOCK_MS после закрытия
        if ((DateTime.Now - _lastHideTime).TotalMilliseconds < REOPEN_BLOCK_MS)
        {
            return;
        }
        var (lastUserText, timestamp) = _historyService.LastUserCopied;
        UpdateLastUserCopiedSection(lastUserText, timestamp);

        var transcriptions = _historyService.History
            .Where(e => string.IsNullOrEmpty(lastUserText) || e.Text != lastUserText)
            .ToList();

        var failedItems = VALBEREL.Services.RetryQueueService.Instance.GetQueue()
            .Select(f => new ClipboardEntry
            {
                Text = "",
                DisplayText = f.LastError ?? "Ошибка распознавания",
                Timestamp = f.CreatedAt,
                Source = ClipboardSource.Transcription,
                IsFailed = true,
                FailedId = f.Id,
                ErrorMessage = f.LastError,
                DurationSeconds = f.DurationSeconds
            })
            .ToList();

        var allItems = transcriptions.Concat(failedItems)
            .OrderByDescending(e => e.Timestamp)
            .ToList();

        ItemsList.ItemsSource = allItems;

        EmptyState.Visibility = allItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ItemsList.Visibility = allItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var screenWidth = SystemParameters.PrimaryScreenWidth;
        var screenHeight = SystemParameters.PrimaryScreenHeight;
        var (taskbarPosition, taskbarRect) = GetTaskbarInfo();
        // Курсор и таскбар — в физических пикселях, окно ставится в DIP
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var windowWidth = Width;
        var windowHeight = Math.Min(450, 60 + allItems.Count * 60);
        double targetX, targetY;

        switch (taskbarPosition)
        {
            case TaskbarPosition.Bottom:
                targetX = Math.Min(x / dpi.DpiScaleX - windowWidth / 2, screenWidth - windowWidth - 10);
                targetX = Math.Max(10, targetX);
                targetY = taskbarRect.Top / dpi.DpiScaleY - windowHeight - 5;
                break;
            case TaskbarPosition.Top:
                targetX = Math.Min(x / dpi.DpiScaleX - windowWidth / 2, screenWidth - windowWidth - 10);
                targetX = Math.Max(10, targetX);
                targetY = taskbarRect.Bottom / dpi.DpiScaleY + 5;
                break;
            case TaskbarPosition.Right:
                targetX = taskbarRect.Left / dpi.DpiScaleX - windowWidth - 5;
                targetY = Math.Min(y / dpi.DpiScaleY - windowHeight / 2, screenHeight - windowHeight - 10);
                targetY = Math.Max(10, targetY);
                break;
            case TaskbarPosition.Left:
                targetX = taskbarRect.Right / dpi.DpiScaleX + 5;
                targetY = Math.Min(y / dpi.DpiScaleY - windowHeight / 2, screenHeight - windowHeight - 10);
                targetY = Math.Max(10, targetY);
                break;
            default:
                targetX = Math.Min(x / dpi.DpiScaleX, screenWidth - windowWidth - 10);
                targetY = Math.Max(0, y / dpi.DpiScaleY - windowHeight - 10);
                break;
        }

        Left = targetX;
        Top = targetY;
        _isShowing = true;
        Show();
        Activate();
    }

    private void Window_Deactivated(object sender, EventArgs e)
    {
        if (_isShowing)
        {
            HidePopup();
        }
    }

    private void Item_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn)
        {
            var entry = btn.Tag as ClipboardEntry;
            if (entry != null)
            {
                if (entry.IsFailed)
                {
                    return;
                }

                _historyService.SetClipboard(entry);
                HidePopup();
            }
        }
    }

    private async void RetryFailed_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn)
        {
            var failedId = btn.Tag as string;
            if (failedId != null)
            {
                RetryRequested?.Invoke(failedId);

                await System.Threading.Tasks.Task.Delay(2000);

                if (_isShowing)
                {
                    RefreshList();
                }
            }
        }
    }

    private void DeleteFailed_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn)
        {
            var failedId = btn.Tag as string;
            if (failedId != null)
            {
                VALBEREL.Services.RetryQueueService.Instance.RemoveFromQueue(failedId);
                RefreshList();
            }
        }
    }

    private void RefreshList()
    {
        var (lastUserText, timestamp) = _historyService.LastUserCopied;
        UpdateLastUserCopiedSection(lastUserText, timestamp);
        var transcriptions = _historyService.History
            .Where(e => string.IsNullOrEmpty(lastUserText) || e.Text != lastUserText)
            .ToList();
        var failedItems = VALBEREL.Services.RetryQueueService.Instance.GetQueue()
            .Select(f => new ClipboardEntry
            {
                Text = "",
                DisplayText = f.LastError ?? "Ошибка распознавания",
                Timestamp = f.CreatedAt,
                Source = ClipboardSource.Transcription,
                IsFailed = true,
                FailedId = f.Id,
                ErrorMessage = f.LastError,
                DurationSeconds = f.DurationSeconds
            })
            .ToList();
        var allItems = transcriptions.Concat(failedItems)
            .OrderByDescending(e => e.Timestamp)
            .ToList();
        ItemsList.ItemsSource = allItems;
        EmptyState.Visibility = allItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ItemsList.Visibility = allItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateLastUserCopiedSection(string? text, DateTime? timestamp)
    {
        if (string.IsNullOrEmpty(text) || !timestamp.HasValue)
        {
            LastUserCopiedSection.Visibility = Visibility.Collapsed;
            return;
        }
        LastUserCopiedSection.Visibility = Visibility.Visible;
        var preview = text.Length > 500 ? text.Substring(0, 500) + "..." : text;
        preview = preview.Replace("\r\n", " ").Replace("\n", " ");
        LastUserCopiedText.Text = preview;
        var timeDiff = DateTime.Now - timestamp.Value;
        string timeStr;
        if (timeDiff.TotalSeconds < 60)
        {
            timeStr = "только что";
        }
        else if (timeDiff.TotalMinutes < 60)
        {
            timeStr = $"{(int)timeDiff.TotalMinutes} мин назад";
        }
        else if (timeDiff.TotalHours < 24)
        {
            timeStr = $"{(int)timeDiff.TotalHours} ч назад";
        }
        else
        {
            timeStr = timestamp.Value.ToString("dd.MM HH:mm");
        }
        LastUserCopiedTime.Text = timeStr;
        LastUserCopiedSection.Tag = text;
    }

    private void LastUserCopied_Click(object sender, RoutedEventArgs e)
    {
        var text = LastUserCopiedSection.Tag as string;
        if (!string.IsNullOrEmpty(text))
        {
            var entry = new ClipboardEntry { Text = text };
            _historyService.SetClipboard(entry);
            HidePopup();
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace VALBEREL.Services;

/// <summary>
/// Часть ClipboardHistoryService, которая есть только в приложении: слушатель буфера обмена Windows
/// (AddClipboardFormatListener на скрытом окне сообщений) и запись в буфер.
/// </summary>
public partial class ClipboardHistoryService
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardOwner();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    private HwndSource? _listenerWindow;

    partial void StartListener()
    {
        _listenerWindow = new HwndSource(new HwndSourceParameters("VALBEREL clipboard listener")
        {
            ParentWindow = HWND_MESSAGE,
            WindowStyle = 0
        });
        _listenerWindow.AddHook(WndProc);
        if (!AddClipboardFormatListener(_listenerWindow.Handle))
            Log($"AddClipboardFormatListener: ошибка {Marshal.GetLastWin32Error()}");
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE && !IsOwnClipboardWrite())
            AddUserCopy(ClipboardCopyService.ReadText()); // пустой текст в историю не попадает
        return IntPtr.Zero;
    }

    // Текст положило само приложение (копия из истории, вставка транскрипции) — это не копирование пользователя
    private static bool IsOwnClipboardWrite()
    {
        GetWindowThreadProcessId(GetClipboardOwner(), out var processId);
        return processId == Environment.ProcessId;
    }

    public void SetClipboard(ClipboardEntry entry) => SetClipboard(entry.Text);

    public void SetClipboard(string text) => ClipboardCopyService.TryCopyText(text);
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using VALBEREL.Models;

namespace VALBEREL.Services;

// Набор с клавиатуры (только Windows, в тесты не собирается): хук WH_KEYBOARD_LL отдаёт нажатия
// TextExpansionInputState, при совпадении SendInput стирает триггер и набирает текст подстановки.
public partial class TextExpansionService
{
    private static readonly string LogFilePath = SettingsService.GetLogFilePath("VALBEREL_textexpansion.log");

    internal const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    internal const uint LLKHF_INJECTED = 0x10, INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;
    private const ushort VK_BACK = 0x08, VK_RETURN = 0x0D, VK_LEFT = 0x25;

    private readonly TextExpansionInputState _input = new();
    private LowLevelKeyboardProc? _hookProc; // делегат живёт, пока стоит хук
    private IntPtr _hook;
    private Dispatcher? _dispatcher;

    /// <summary>Ставит хук, если подстановки включены, иначе снимает. Вызывать из UI-потока.</summary>
    public void Start()
    {
        if (!IsEnabled) { Stop(); return; }
        if (_hook != IntPtr.Zero) return;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _hookProc ??= HookCallback;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
        Log(_hook == IntPtr.Zero ? $"SetWindowsHookEx failed: {Marshal.GetLastWin32Error()}" : "Hook installed");
    }

    public void Stop()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _input.Clear();
        Log("Hook removed");
    }

    partial void OnEnabledChanged() => Start();

    private static void Log(string message)
    {
        try { SettingsService.AppendLog(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] TEXTEXP: {message}\n"); } catch { }
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN)
        {
            var key = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            // Программный ввод (в том числе наш собственный набор) в буфер не идёт
            if ((key.flags & LLKHF_INJECTED) == 0)
            {
                var window = GetForegroundWindow();
                var (action, ch) = ReadKey(key, window);
                var match = _input.Process(action, ch, Environment.TickCount64, window, Items);
                // Набор — после выхода из хука, когда последний символ триггера уже дошёл до окна
                if (match is { } m) _dispatcher?.BeginInvoke(() => TypeExpansion(m));
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    // Нажатие для буфера: символ в раскладке окна, Backspace, сброс (команды, Enter, стрелки...) или ничего (Shift, Caps Lock, мёртвая клавиша)
    private static (TextExpansionInputAction, char?) ReadKey(KBDLLHOOKSTRUCT key, IntPtr window)
    {
        bool windowsDown = IsDown(0x5B) || IsDown(0x5C);
        if (TextExpansionInputState.IsCommandInput((int)key.vkCode, IsDown(0x11), IsDown(0x12), windowsDown))
            return (TextExpansionInputAction.Reset, null);
        if (key.vkCode == VK_BACK) return (TextExpansionInputAction.Backspace, null);
        if (key.vkCode is 0x10 or 0xA0 or 0xA1 or 0x14 or 0x90) return (TextExpansionInputAction.Ignore, null);

        var state = new byte[256];
        if (IsDown(0x10)) state[0x10] = 0x80;
        if ((GetKeyState(0x14) & 1) != 0) state[0x14] = 0x01;
        var layout = GetKeyboardLayout(GetWindowThreadProcessId(window, out _));
        var buffer = new StringBuilder(4);
        // 0x4: не трогать состояние клавиатуры (мёртвые клавиши в окне остаются рабочими)
        int count = ToUnicodeEx(key.vkCode, key.scanCode, state, buffer, buffer.Capacity, 0x4, layout);
        if (count < 0) return (TextExpansionInputAction.Ignore, null);
        return count == 1 && !char.IsControl(buffer[0])
            ? (TextExpansionInputAction.Character, buffer[0])
            : (TextExpansionInputAction.Reset, null);
    }

    internal static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private void TypeExpansion(TextExpansionMatch match)
    {
        var typing = Expand(match, DateTime.Now, ClipboardCopyService.ReadText);
        var inputs = new List<INPUT>();
        for (int i = 0; i < typing.Backspaces; i++) AddKey(inputs, VK_BACK);
        AddText(inputs, typing.Text);
        for (int i = 0; i < typing.CaretLeft; i++) AddKey(inputs, VK_LEFT);

        Send(inputs);
        CountUse(match.Item);
        Log($"Expanded \"{match.Item.Trigger}\" ({typing.Text.Length} chars)");
    }

    // Вставка продиктованного текста (DictationController): набор текста и сочетание Ctrl+клавиша (Ctrl+V, Ctrl+C)
    internal static void TypeText(string text)
    {
        var inputs = new List<INPUT>();
        AddText(inputs, text);
        Send(inputs);
    }

    internal static void PressCtrl(ushort vk)
    {
        INPUT Ctrl(uint up) => new() { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = 0x11, dwFlags = up } } };
        var inputs = new List<INPUT> { Ctrl(0) };
        AddKey(inputs, vk);
        inputs.Add(Ctrl(KEYEVENTF_KEYUP));
        Send(inputs);
    }

    private static void Send(List<INPUT> inputs)
    {
        uint sent = SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<INPUT>());
        if (sent != inputs.Count) Log($"SendInput sent {sent} of {inputs.Count}: {Marshal.GetLastWin32Error()}");
    }

    // Текст символами Unicode, перевод строки — Enter
    private static void AddText(List<INPUT> inputs, string text)
    {
        foreach (char c in text) AddKey(inputs, c == '\n' ? VK_RETURN : (ushort)0, c);
    }

    // Нажатие и отпускание: виртуальная клавиша или (vk = 0) символ Unicode
    private static void AddKey(List<INPUT> inputs, ushort vk, char c = '\0')
    {
        uint flags = vk == 0 ? KEYEVENTF_UNICODE : 0;
        foreach (uint up in new[] { 0u, KEYEVENTF_KEYUP })
            inputs.Add(new INPUT { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = vk == 0 ? c : (ushort)0, dwFlags = flags | up } } });
    }

    internal delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    internal struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }

    // MOUSEINPUT — самый большой член объединения, задаёт размер INPUT
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll")]
    internal static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")]
    internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr GetModuleHandle(string? lpModuleName);
    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")]
    private static extern IntPtr GetKeyboardLayout(uint idThread);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int nVirtKey);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte[] lpKeyState, [Out] StringBuilder pwszBuff, int cchBuff, uint wFlags, IntPtr hkl);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
}

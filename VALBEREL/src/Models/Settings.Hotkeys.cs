using System.Windows.Input;

namespace VALBEREL.Models;

// Горячие клавиши (типы WPF), отдельно от Settings.cs: тот без WPF и собирается в тестах.
public partial class Settings
{
    public Key PushToTalkKey { get; set; } = Key.RightCtrl;
    public ModifierKeys PushToTalkModifiers { get; set; }
    public Key ToggleRecordKey { get; set; }
    public ModifierKeys ToggleRecordModifiers { get; set; }
    public Key RepeatInsertKey { get; set; }
    public ModifierKeys RepeatInsertModifiers { get; set; }
    public Key PasteLastKey { get; set; }
    public ModifierKeys PasteLastModifiers { get; set; }
}

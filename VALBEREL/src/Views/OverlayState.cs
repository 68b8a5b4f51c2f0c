namespace VALBEREL.Views
{
    /// <summary>
    /// Состояние мини-индикатора записи (OverlayWindow).
    /// </summary>
    public enum OverlayState
    {
        Idle,
        Recording,
        CommandRecording,
        Processing,
        PostProcessing,
        Success,
        Error
    }
}

using System;
using NAudio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VALBEREL.Services;

/// <summary>
/// Звуки начала и конца записи: два коротких тона из генератора NAudio, без звуковых файлов.
/// Включение и громкость — из настроек (PlaySoundOnStart/PlaySoundOnStop, SoundVolume).
/// </summary>
public class SoundService
{
    private const int SampleRate = 44100;
    private static readonly TimeSpan ToneLength = TimeSpan.FromMilliseconds(90);

    public bool Enabled { get; set; } = true;

    /// <summary>Громкость 0–100.</summary>
    public int Volume { get; set; } = 50;

    /// <summary>Запись началась: тон вверх.</summary>
    public void PlayStartSound() => Play(660, 880);

    /// <summary>Запись остановлена: тон вниз.</summary>
    public void PlayStopSound() => Play(880, 660);

    private void Play(double firstHz, double secondHz)
    {
        if (!Enabled || Volume <= 0) return;

        double gain = Math.Clamp(Volume, 0, 100) / 100.0 * 0.3;
        var sound = Tone(firstHz, gain).FollowedBy(Tone(secondHz, gain));
        var output = new WaveOutEvent();
        output.PlaybackStopped += (_, _) => output.Dispose();
        try
        {
            output.Init(sound);
            output.Play();
        }
        catch (MmException ex)
        {
            output.Dispose();
            SettingsService.AppendLog(SettingsService.GetLogFilePath("VALBEREL_debug.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SOUND: нет устройства вывода: {ex.Message}\n");
        }
    }

    private static ISampleProvider Tone(double frequency, double gain) =>
        new SignalGenerator(SampleRate, 1) { Type = SignalGeneratorType.Sin, Frequency = frequency, Gain = gain }
            .Take(ToneLength);
}

using NAudio.Wave;
using NAudio.MediaFoundation;

namespace VALBEREL.Services;

/// <summary>
/// WAV → Ogg Opus / MP3 конвертация без ffmpeg.
/// </summary>
public static class AudioProcessor
{
    /// <summary>
    /// Универсальный лог. Пишет в файл, синхронно.
    /// </summary>
    private static void Log(string tag, string message)
    {
        string line = $"[{DateTime.Now:HH:mm:ss.fff}] [{tag}] {message}";
        try { SettingsService.AppendLog(LogFilePath, line + Environment.NewLine); } catch { }
    }
    /// <summary>
    /// Обрезает тишину в начале и конце WAV-аудио.
    /// </summary>
    public static byte[] TrimSilenceAdaptive(byte[] wavData, float silenceRatio = 0.08f, int paddingMs = 250)
    {
        try
        {
            using var ms = new MemoryStream(wavData);
            using var reader = new WaveFileReader(ms);
            var fmt = reader.WaveFormat;
            if (fmt.BitsPerSample != 16 || fmt.Channels != 1)
            {
                Log("TRIM", $"Skipped: format {fmt.BitsPerSample}bit {fmt.Channels}ch");
                return wavData;
            }

            int sr = fmt.SampleRate;
            int frameMs = 20;
            int frameSamples = sr * frameMs / 1000;
            int paddingSamples = sr * paddingMs / 1000;

            var samples = new List<short>();
            byte[] buf = new byte[2];
            while (reader.Read(buf, 0, 2) == 2)
            {
                short v = (short)(buf[0] | (buf[1] << 8));
                samples.Add(v);
            }

            if (samples.Count < frameSamples * 3)
            {
                Log("TRIM", "Skipped: audio too short");
                return wavData;
            }

            // RMS
            int frameCount = samples.Count / frameSamples;
            var rms = new float[frameCount];
            for (int f = 0; f < frameCount; f++)
            {
                int start = f * frameSamples;
                double sum = 0;
                for (int i = 0; i < frameSamples && start + i < samples.Count; i++)
                {
                    float s = samples[start + i] / 32768f;
                    sum += s * s;
                }
                rms[f] = (float)Math.Sqrt(sum / frameSamples);
            }

            // Средний уровень речи — среднее по самым громким кадрам
            var sortedRms = rms.OrderByDescending(x => x).ToArray();
            int speechFrames = Math.Max(1, frameCount / 2);
            float avgSpeech = sortedRms.Take(speechFrames).Average();

            if (avgSpeech < 0.005f)
            {
                Log("TRIM", $"Skipped: very quiet audio (avgSpeech={avgSpeech:F4})");
                return wavData;
            }

            float threshold = avgSpeech * silenceRatio;

            int speechStart = 0;
            int speechEnd = frameCount - 1;
            for (int i = 0; i < frameCount; i++)
            {
                if (rms[i] > threshold) { speechStart = i; break; }
            }
            for (int i = frameCount - 1; i >= 0; i--)
            {
                if (rms[i] > threshold) { speechEnd = i; break; }
            }

            int cutStart = Math.Max(0, speechStart * frameSamples - paddingSamples);
            int cutEnd = Math.Min(samples.Count, (speechEnd + 1) * frameSamples + paddingSamples);
            int keepSamples = cutEnd - cutStart;

            // Если обрезка менее 50мс с каждой стороны — тишины нет, только шум во всей записи.
            // 50мс — заметный порог, чтобы не логировать на каждый диктат с фоновым шумом (0.08 ratio).
            float totalDur = samples.Count * 1000f / sr;
            float keepDur = keepSamples * 1000f / sr;
            float leadingTrim = cutStart * 1000f / sr;
            float trailingTrim = (samples.Count - cutEnd) * 1000f / sr;
            if (trailingTrim < 50 && leadingTrim < 50)
            {
                Log("TRIM", $"Skipped: no significant silence (leading={leadingTrim:F0}ms, trailing={trailingTrim:F0}ms, ratio={silenceRatio:F2})");
                return wavData;
            }

            using var outMs = new MemoryStream();
            using (var writer = new WaveFileWriter(outMs, fmt))
            {
                for (int i = cutStart; i < cutEnd; i++)
                {
                    writer.WriteSample(samples[i] / 32768f);
                }
                writer.Flush();
                Log("TRIM", $"{totalDur:F0}ms → {keepDur:F0}ms " +
                    $"(cut leading={leadingTrim:F0}ms, trailing={trailingTrim:F0}ms, " +
                    $"ratio={silenceRatio:F2}, threshold={threshold:F4}, speechLevel={avgSpeech:F4})");
                return outMs.ToArray();
            }
        }
        catch (Exception ex)
        {
            Log("TRIM", $"FAILED: " + ex.Message);
            return wavData;
        }
    }

    /// <summary>
    /// WAV → MP3 (fallback).
    /// </summary>
    public static byte[]? ConvertWavToMp3(byte[] wavData)
    {
        try
        {
            using var ms = new MemoryStream(wavData);
            using var reader = new WaveFileReader(ms);
            using var output = new MemoryStream();
            using (var writer = new NAudio.Lame.LameMP3FileWriter(output, reader.WaveFormat, 64))
            {
                reader.CopyTo(writer);
            }
            return output.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// WAV → Ogg Opus через Concentus (чистый .NET).
    /// </summary>
    public static byte[]? ConvertWavToOpus(byte[] wavData)
    {
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            using var ms = new MemoryStream(wavData);
            using var reader = new WaveFileReader(ms);

            var fmt = reader.WaveFormat;
            int rate = fmt.SampleRate;
            if (fmt.Encoding != WaveFormatEncoding.Pcm || fmt.BitsPerSample != 16 || fmt.Channels != 1
                || !(rate == 8000 || rate == 12000 || rate == 16000 || rate == 24000 || rate == 48000))
            {
                Log("OPUS", $"FALLBACK: неподдерживаемый WAV ({rate}Hz, {fmt.Channels}ch, {fmt.BitsPerSample}bit, enc={fmt.Encoding}) → MP3");
                return null;
            }
            byte[] raw = new byte[reader.Length];
            int total = 0, read;
            while (total < raw.Length && (read = reader.Read(raw, total, raw.Length - total)) > 0)
                total += read;
            int count = total / 2;
            if (count == 0)
            {
                Log("OPUS", "FALLBACK: в WAV нет сэмплов → MP3");
                return null;
            }

            var samples = new short[count];
            Buffer.BlockCopy(raw, 0, samples, 0, count * 2);

            // SampleRate и Channels передаются через конструктор.
            var encoder = new Concentus.Structs.OpusEncoder(
                rate,
                1,
                Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP)
            {
                Bitrate = SettingsService.OpusBitrate
            };

            using var output = new MemoryStream();
            var writer = new Concentus.Oggfile.OpusOggWriteStream(encoder, output);
            writer.WriteSamples(samples, 0, samples.Length);
            writer.Finish();

            byte[] result = output.ToArray();
            sw.Stop();
            if (result.Length == 0)
            {
                Log("OPUS", "FALLBACK: кодер вернул пустой файл → MP3");
                return null;
            }
            Log("OPUS", $"OK: WAV {wavData.Length / 1024.0:F1} KB → Ogg {result.Length / 1024.0:F1} KB " +
                        $"({wavData.Length / (double)result.Length:F1}x) за {sw.ElapsedMilliseconds}мс");
            return result;
        }
        catch (Exception ex)
        {
            Log("OPUS", $"FALLBACK: сбой кодека ({ex.GetType().Name}: {ex.Message}) → MP3");
            return null;
        }
    }

    /// <summary>
    /// Извлекает звук из медиафайла (MP4/MKV/TS/AVI/MOV и т.д.) через MediaFoundation в Ogg Opus.
    /// Не требует установленного ffmpeg. Извлекает и декодирует аудиопоток в PCM через
    /// <see cref="MediaFoundationReader"/> + <see cref="MediaFoundationResampler"/>,
    /// затем энкодит в Ogg Opus (Concentus) для уменьшения размера.
    /// При ошибке декодирования или энкодирования возвращает null.
    /// </summary>
    public static byte[]? ExtractOpusFromMediaFile(string path, Action<double>? onProgress = null)
    {
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            MediaFoundationApi.Startup();

            using var reader = new MediaFoundationReader(path);
            // Целевой формат для Whisper: 16 kHz, 16-бит, 1 канал (моно)
            double totalSec = reader.TotalTime.TotalSeconds;
            var targetFormat = new WaveFormat(16000, 16, 1);
            using var resampler = new MediaFoundationResampler(reader, targetFormat);
            resampler.ResamplerQuality = 60; // качество ресемплинга (0-60)

            using var wavOutput = new MemoryStream();
            using (var wavWriter = new WaveFileWriter(wavOutput, targetFormat))
            {
                byte[] buffer = new byte[targetFormat.AverageBytesPerSecond];
                int read;
                int lastPct = -10;
                while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0)
                {
                    wavWriter.Write(buffer, 0, read);
                    if (totalSec > 0)
                    {
                        double pct = Math.Min(100.0, reader.CurrentTime.TotalSeconds / totalSec * 100.0);
                        onProgress?.Invoke(pct);
                        if (pct - lastPct >= 10)
                        {
                            lastPct = (int)pct;
                            Log("EXTRACT", $"Прогресс: {pct:F0}% ({Path.GetFileName(path)})");
                        }
                    }
                }
                wavWriter.Flush();
            }

            byte[] wavData = wavOutput.ToArray();
            if (wavData.Length == 0)
            {
                Log("EXTRACT", $"FALLBACK: пустой результат декодирования ({Path.GetFileName(path)})");
                return null;
            }

            // WAV → Ogg Opus для компактного хранения и отправки
            byte[]? opusData = ConvertWavToOpus(wavData);
            if (opusData == null)
            {
                Log("EXTRACT", $"FALLBACK: ConvertWavToOpus вернул null после декодирования медиафайла");
                return null;
            }

            sw.Stop();
            Log("EXTRACT", $"OK: {Path.GetFileName(path)} → Ogg {opusData.Length / 1024.0:F1} KB за {sw.ElapsedMilliseconds}мс");
            return opusData;
        }
        catch (Exception ex)
        {
            Log("EXTRACT", $"FALLBACK: не удалось извлечь звук из {Path.GetFileName(path)} ({ex.GetType().Name}: {ex.Message})");
            return null;
        }
    }

    private static readonly string LogFilePath = SettingsService.GetLogFilePath("VALBEREL_streaming.log");

    /// <summary>
    /// Фактически применённый в прошлом вызове NormalizeWavAudio gain в dB (положительный).
    /// 0 = буст не применялся.
    /// </summary>
    public static float LastNormalizationGainDb { get; set; } = 0f;

    /// <summary>
    /// Нормализует громкость WAV PCM16 моно до целевого порога (dBFS peak).
    /// Возвращает оригинал для другого формата, пустых данных, слишком тихой записи или при ошибке.
    ///
    /// Реализация:
    ///  1. High-pass 80 Hz (first-order IIR) — вырезает постоянную составляющую и
    ///     инфразвуковой бас, который иначе забирает весь peak-headroom и мешает нормализации.
    ///  2. Peak via percentile (95%) over 20ms окон после gate 100 — игнорирует одиночные
    ///     короткие выбросы. У записей длиннее 400 мс края по 120 мс не учитываются.
    ///  3. Gain ограничен диапазоном [1, maxGain].
    ///  4. Дополнительный soft-knee лимитер: значения свыше 27500 плавно сжимаются через
    ///     tanh, чтобы выбросы выше gain не превратились в плоские полки.
    /// </summary>
    public static byte[] NormalizeWavAudio(byte[] wavData, float targetDb = -1f, float maxGain = 20f)
    {
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var ms = new MemoryStream(wavData);
            using var reader = new WaveFileReader(ms);
            var fmt = reader.WaveFormat;
            if (fmt.BitsPerSample != 16 || fmt.Channels != 1)
            {
                LastNormalizationGainDb = 0f;
                return wavData; // только PCM16 моно
            }

            int sr = fmt.SampleRate;
            var raw = new List<short>();
            byte[] buf = new byte[2];
            while (reader.Read(buf, 0, 2) == 2)
            {
                short v = (short)(buf[0] | (buf[1] << 8));
                raw.Add(v);
            }

            int n = raw.Count;
            if (n == 0)
            {
                LastNormalizationGainDb = 0f;
                return wavData;
            }

            // DC blocker + high-pass 80 Hz (first-order HPF).
            // Вырезает постоянную составляющую и низкий бас до любых peak-расчётов.
            double rc = 1.0 / (2.0 * Math.PI * 80.0);
            double dt = 1.0 / sr;
            float alpha = (float)(rc / (rc + dt));
            var x = new float[n];
            {
                float xPrev = raw[0];
                float yPrev = 0f;
                for (int i = 0; i < n; i++)
                {
                    float xn = raw[i];
                    float yn = alpha * (yPrev + xn - xPrev);
                    xPrev = xn;
                    yPrev = yn;
                    x[i] = yn;
                }
            }

            // Для записей длиннее 400 мс первые и последние 120 мс не учитываются:
            // транзиент включения микрофона и хвост записи не искажают percentile-метрику.
            int leadSkip = n > sr * 400 / 1000 ? sr * 120 / 1000 : 0;
            int endLimit = Math.Max(leadSkip + 1, n - leadSkip);
            int win = Math.Max(1, sr * 20 / 1000);

            // Peak по 20ms окнам, после gate 100 на каждом окне. Окна тише gate
            // отбрасываются, percentile по оставшейся выборке — так одиночный всплеск
            // не может искривить метрику.
            var winPeaks = new List<float>();
            float fallback = 0f;
            for (int s = leadSkip; s < endLimit; s += win)
            {
                int end = Math.Min(s + win, endLimit);
                float abs = 0f;
                for (int i = s; i < end; i++)
                {
                    float av = MathF.Abs(x[i]);
                    if (av > abs) abs = av;
                }
                if (abs > fallback) fallback = abs;
                if (abs >= 100f)
                    winPeaks.Add(abs);
            }

            if (winPeaks.Count == 0 && fallback < 100f)
            {
                LastNormalizationGainDb = 0f;
                return wavData;
            }

            float refPeak;
            if (winPeaks.Count > 0)
            {
                winPeaks.Sort();
                int idx = Math.Clamp((int)Math.Floor((winPeaks.Count - 1) * 0.950), 0, winPeaks.Count - 1);
                refPeak = winPeaks[idx];
            }
            else
            {
                refPeak = fallback;
            }
            float target = (float)(Math.Pow(10, targetDb / 20d) * 32767d);
            float gain = target / Math.Max(1f, refPeak);
            if (gain < 1f) gain = 1f;
            // Ограничение усиления сверху.
            if (gain > maxGain) gain = maxGain;

            // Фактически применённый gain (после ограничения)
            LastNormalizationGainDb = 20f * MathF.Log10(gain);

            // Soft knee: значения выше 27500 вместо жёсткого клипа
            // сжимаются через tanh — пики не сплющиваются в плоские полки.
            int KNEE = 27500;

            using var outMs = new MemoryStream();
            using (var writer = new WaveFileWriter(outMs, reader.WaveFormat))
            {
                for (int i = 0; i < n; i++)
                {
                    float v = x[i] * gain;
                    float av = MathF.Abs(v);
                    if (av > KNEE)
                    {
                        v = MathF.CopySign(KNEE + MathF.Tanh((av - KNEE) / 5000f) * 5000f, v);
                    }
                    short o = (short)Math.Clamp((int)MathF.Round(v), -32768, 32767);
                    writer.WriteSample(o / 32768f);
                }
                writer.Flush();
                sw.Stop();
                Log("NORM", $"HPF80+P95: refPeak={refPeak:F0} -> target={target:F0}, gain={gain:F2}x (+{LastNormalizationGainDb:F1}dB), frames={winPeaks.Count} за {sw.ElapsedMilliseconds}мс");
                return outMs.ToArray();
            }
        }
        catch (Exception)
        {
            LastNormalizationGainDb = 0f; // вернулся оригинал — буст не применён
            return wavData;
        }
    }
}

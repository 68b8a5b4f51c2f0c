using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.Json;
using NAudio.Wave;
using NAudio.Lame;
using Concentus.Structs;
using Concentus.Enums;
using Concentus.Oggfile;
using NAudio.CoreAudioApi;
using VALBEREL.Models;

namespace VALBEREL.Services
{
    public class AudioRecorderService : IDisposable
    {
        private WaveInEvent? _waveIn;
        private MemoryStream? _memoryStream;
        private WaveFileWriter? _waveWriter;
        private bool _isRecording;
        private Dictionary<int, float> _originalVolumes = new();
        private MMDeviceEnumerator? _deviceEnumerator;

        #region File Logging

        private static readonly string LogFilePath = SettingsService.GetLogFilePath("VALBEREL_streaming.log");

        private static void LogToFile(string message)
        {
            var logMessage = $"[{DateTime.Now:HH:mm:ss.fff}] [RECORDER] {message}";
            try
            {
                SettingsService.AppendLog(LogFilePath, logMessage + Environment.NewLine);
            }
            catch { }
        }

        #endregion
        
        // Default partial ducking: 25% volume
        private const float DefaultPartialDuckingLevel = 0.25f; // 25% volume

        public event Action? RecordingStarted;
        public event Action? RecordingStopped;
        public event Action<float>? AudioLevelChanged;
        public event Action<string>? RecordingError;
        
        /// <summary>
        /// Event fired when a VAD chunk is ready for transcription during recording
        /// Parameters: chunkNumber, chunkWavData
        /// </summary>
        public event Action<int, byte[]>? ChunkReady;

        public int DeviceNumber { get; set; } = 0;
        public bool SplitByVoiceActivity { get; set; }
        public int SampleRate { get; set; } = 16000;  // 16kHz
        public int Channels { get; set; } = 1;
        public int BitsPerSample { get; set; } = 16;
        public DuckingMode DuckingMode { get; set; } = DuckingMode.Partial;
        public int DuckingLevel { get; set; } = 75;
        public bool CompressToMp3 { get; set; } = true;
        public string LastRecordingFormat { get; private set; } = "wav";
        public bool NormalizeAudio { get; set; } = true;
        public float VadThreshold { get; set; } = 0.01f;
        public int MinPauseDurationMs { get; set; } = 800;
        public int ChunkPaddingMs { get; set; } = 100;
        public int MinChunkDurationMs { get; set; } = 3000;  // Minimum chunk duration - skip shorter chunks
        public int MaxChunkDurationMs { get; set; } = 40000; // Force-split any chunk longer than this
        private readonly Queue<byte[]> _paddingBuffer = new();
        public int TimerChunkIntervalMs { get; set; } = 3000;  // Timer-based chunk interval
        public float NormalizationTargetDb { get; set; } = -1f;
        public float MaxNormalizationGain { get; set; } = 20f;
        /// <summary>
        /// Gain ceiling used when normalizing overlap-streaming windows.
        /// </summary>
        public float StreamingMaxGain { get; set; } = 12f;
        /// <summary>
        /// Window-PCM peak below which an overlap-streaming window is treated
        /// as silence and skipped instead of emitted.
        /// </summary>
        public int SilentWindowPeak { get; set; } = 250;
        public float SilenceThreshold { get; set; } = 0.01f;
        public bool IsRecording => _isRecording;
        
        /// <summary>
        /// Gets the last recorded audio size (for debugging - used to show recording data size during processing)
        /// </summary>
        public long LastWavSizeBytes { get; private set; } = 0;
        /// <summary>
        /// Gets the size of the last recording after compression
        /// </summary>
        public long LastCompressedSizeBytes { get; private set; } = 0;
        public double LastCompressionRatio => LastWavSizeBytes > 0 && LastCompressedSizeBytes > 0
            ? (double)LastWavSizeBytes / LastCompressedSizeBytes : 1.0;
        /// <summary>
        /// Gets the maximum audio level detected during the last recording
        /// </summary>
        public float LastMaxAudioLevel { get; private set; } = 0f;
        /// <summary>
        /// Gets whether the last recording was essentially silent (no audio detected)
        /// </summary>
        public bool LastRecordingWasSilent => LastMaxAudioLevel < SilenceThreshold;
        
        /// <summary>
        /// Gets all available microphone devices
        /// </summary>
        public List<string> GetAvailableMicrophones()
        {
            var devices = new List<string>();
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                var caps = WaveInEvent.GetCapabilities(i);
                devices.Add(caps.ProductName);
            }
            return devices;
        }

        /// <summary>
        /// The microphone the user actually selected — looked up BY NAME at every open.
        /// Windows renumbers waveIn devices, so the index the user once picked may start
        /// naming another microphone.
        /// Empty until the user selects something; then the saved index is used.
        /// </summary>
        public string SelectedDeviceName { get; private set; } = "";

        /// <summary>
        /// The device name the LAST recording actually went through
        /// (resolved at its open; DeviceNumber can have been renumbered since).
        /// Empty until the first recording.
        /// </summary>
        public string LastUsedDeviceName { get; private set; } = "";

        /// <summary>
        /// Microphone the user selected by NAME, else by the index they saved.
        /// Name lookup keeps the choice pinned to the actual device; if the device
        /// is missing, recording goes on with the current index.
        /// </summary>
        private void EnsureSelectedDevice()
        {
            if (string.IsNullOrEmpty(SelectedDeviceName))
                return;

            try
            {
                if (DeviceNumber < WaveInEvent.DeviceCount &&
                    WaveInEvent.GetCapabilities(DeviceNumber).ProductName == SelectedDeviceName)
                    return;

                int previousIndex = DeviceNumber;
                string previousName = previousIndex < WaveInEvent.DeviceCount
                    ? WaveInEvent.GetCapabilities(previousIndex).ProductName : "?";
                string wanted = SelectedDeviceName;
                SetMicrophone(wanted);
                if (DeviceNumber != previousIndex)
                {
                    LogToFile($"Список устройств перетасовался: \"{wanted}\" переехал с [{previousIndex}] на [{DeviceNumber}]");
                    ErrorReportService.Report("microphone", "device_reordered",
                        $"выбранный микрофон переехал с [{previousIndex}] на [{DeviceNumber}]",
                        new Dictionary<string, object>
                        {
                            ["wanted"] = wanted,
                            ["was_at_index"] = previousName,
                            ["device_count"] = WaveInEvent.DeviceCount
                        });
                }
                else
                {
                    LogToFile($"ВНИМАНИЕ: выбранного \"{wanted}\" в системе нет — пишем с [{DeviceNumber}]");
                    ErrorReportService.Report("microphone", "device_missing",
                        "выбранного микрофона нет в системе",
                        new Dictionary<string, object>
                        {
                            ["wanted"] = wanted,
                            ["recording_from"] = previousName,
                            ["device_count"] = WaveInEvent.DeviceCount
                        });
                }
            }
            catch (Exception ex)
            {
                LogToFile("EnsureSelectedDevice: " + ex.Message);
            }
        }

        /// <summary>
        /// Selects the microphone by its name; keeps the current index if no device has that name
        /// </summary>
        public void SetMicrophone(string deviceName)
        {
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                var caps = WaveInEvent.GetCapabilities(i);
                if (caps.ProductName == deviceName)
                {
                    DeviceNumber = i;
                    SelectedDeviceName = deviceName;
                    LogToFile($"SetMicrophone: выбран \"{caps.ProductName}\" (индекс {i})");
                    return;
                }
            }

            SelectedDeviceName = deviceName;
            var available = string.Join(", ", Enumerable.Range(0, WaveInEvent.DeviceCount)
                .Select(i => $"[{i}] {WaveInEvent.GetCapabilities(i).ProductName}"));
            var currentName = DeviceNumber < WaveInEvent.DeviceCount
                ? WaveInEvent.GetCapabilities(DeviceNumber).ProductName : "?";
            LogToFile($"SetMicrophone: устройство \"{deviceName}\" НЕ найдено среди [{available}] — DeviceNumber остаётся {DeviceNumber} (\"{currentName}\")");
        }

        /// <summary>
        /// How long StartRecording waits for the microphone to open.
        /// </summary>
        public int OpenTimeoutMs { get; set; } = 3000;

        /// <summary>
        /// Starts recording from the selected microphone
        /// </summary>
        public void StartRecording()
        {
            if (_isRecording)
                return;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            long tEnumerated = 0, tDevicesDone = 0;

            try
            {
                var deviceCount = WaveInEvent.DeviceCount;
                tEnumerated = sw.ElapsedMilliseconds;

                if (deviceCount == 0)
                {
                    bool rdp = SystemInformation.TerminalServerSession;
                    string why = rdp
                        ? "Микрофон недоступен: вы работаете по RDP, а проброс микрофона в клиенте не включён. Включите «Микрофон» в настройках подключения (Devices & Audio) и переподключитесь."
                        : "Микрофон не найден. Проверьте, подключён ли микрофон и разрешён ли доступ к нему в настройках Windows.";
                    LogToFile($"START ABORTED: устройств записи нет (RDP: {rdp})");
                    RecordingError?.Invoke(why);
                    return;
                }
                EnsureSelectedDevice();
                
                // Start ducking other applications immediately when recording starts
                if (DuckingMode != DuckingMode.None)
                {
                    DuckOtherApps();
                }

                // Initialize memory stream for WAV data
                _memoryStream = new MemoryStream();
                LastMaxAudioLevel = 0f;
                _recordingHadError = false;
                _recordingErrorMessage = null;
                _totalBytesRecorded = 0;
                _dataCallbackCount = 0;
                _lastDataTime = DateTime.Now;
                
                var format = new WaveFormat(SampleRate, BitsPerSample, Channels);

                var usingName = DeviceNumber < deviceCount
                    ? WaveInEvent.GetCapabilities(DeviceNumber).ProductName : "?";
                tDevicesDone = sw.ElapsedMilliseconds;
                LastUsedDeviceName = usingName;
                try
                {
                    SettingsService.RefreshEffectiveAudioQuality(new SettingsService().LoadSettings(), usingName);
                }
                catch { }
                LogToFile($"StartRecording: открываю устройство [{DeviceNumber}] \"{usingName}\" " +
                          $"(quality={SettingsService.EffectiveAudioQuality}, opus={SettingsService.OpusBitrate})");
                _waveIn = new WaveInEvent
                {
                    DeviceNumber = DeviceNumber,
                    WaveFormat = format,
                    BufferMilliseconds = 50
                };
                _waveWriter = new WaveFileWriter(_memoryStream, format);
                _waveIn.DataAvailable += OnDataAvailable;
                _waveIn.RecordingStopped += OnRecordingStoppedInternal;
                
                // Opening the device can hang; wait up to OpenTimeoutMs and abandon it otherwise
                var waveIn = _waveIn;
                var task = Task.Run(() => waveIn.StartRecording());
                bool open;
                try { open = task.Wait(OpenTimeoutMs); }
                catch (AggregateException ex) { throw ex.InnerException ?? ex; }
                if (!open)
                {
                    var abandoned = _waveIn;
                    _waveIn = null;
                    abandoned.DataAvailable -= OnDataAvailable;
                    abandoned.RecordingStopped -= OnRecordingStoppedInternal;
                    _ = Task.Run(() => { try { abandoned.Dispose(); } catch { } });
                    throw new TimeoutException($"Microphone open timed out after {OpenTimeoutMs} ms");
                }
                
                _isRecording = true;
                var elapsed = sw.ElapsedMilliseconds;
                if (elapsed >= 150)
                    LogToFile($"SLOW START: всего {elapsed}мс " +
                              $"(перечисление устройств {tEnumerated}мс, свойства +{tDevicesDone - tEnumerated}мс, " +
                              $"открытие +{elapsed - tDevicesDone}мс)");
                RecordingStarted?.Invoke();
            }
            catch (TimeoutException)
            {
                if (DuckingMode != DuckingMode.None)
                {
                    RestoreOtherApps();
                }
                _waveWriter?.Dispose();
                _waveWriter = null;
                _memoryStream?.Dispose();
                _memoryStream = null;
                string message = "Микрофон недоступен, проверьте подключение";
                RecordingError?.Invoke(message);
            }
            catch (NAudio.MmException mmEx)
            {
                if (DuckingMode != DuckingMode.None)
                {
                    RestoreOtherApps();
                }
                _waveIn?.Dispose();
                _waveIn = null;
                _waveWriter?.Dispose();
                _waveWriter = null;
                _memoryStream?.Dispose();
                _memoryStream = null;
                string message = $"Не удалось открыть микрофон: {mmEx.Result}";
                RecordingError?.Invoke(message);
            }
            catch (Exception ex)
            {
                if (DuckingMode != DuckingMode.None)
                {
                    RestoreOtherApps();
                }
                _waveIn?.Dispose();
                _waveIn = null;
                _waveWriter?.Dispose();
                _waveWriter = null;
                _memoryStream?.Dispose();
                _memoryStream = null;
                string message = $"Ошибка записи: {ex.Message}";
                RecordingError?.Invoke(message);
            }
        }
        /// <summary>
        /// Stops recording and returns the recorded audio data
        /// </summary>
        /// <returns>Byte array containing the WAV audio data or null if failed</returns>
        public byte[]? StopRecording(bool suppressTooSmallError = false)
        {
            if (!_isRecording)
                return null;

            lock (_writerLock)
            {
                _isRecording = false; // a capture callback inside its write finishes before the writer is disposed
            }
            _waveIn?.StopRecording();
            
            // Restore volumes of other apps immediately after recording stops
            if (DuckingMode != DuckingMode.None)
            {
                RestoreOtherApps();
            }
            
            // Fire recording stopped event immediately
            RecordingStopped?.Invoke();
            
            // Properly finalize WAV data before accessing
            _waveWriter?.Flush();
            _waveWriter?.Dispose();
            _waveWriter = null;
            
            byte[]? audioData = _memoryStream?.ToArray();
            bool hadError = _recordingHadError;
            
            if (audioData != null)
            {
                // Audio length check only - critical error indicator
                if (audioData.Length < 1000)
                {
                    // Notify about the error (unless already suppressed)
                    if (!suppressTooSmallError)
                    {
                        RecordingError?.Invoke($"Recording data too small ({audioData.Length} bytes) - recording may have failed");
                    }
                }
                else
                {
                    // OK, no logging needed for normal case
                    _ = _dataCallbackCount; // Suppress unused variable warning
                }
            }
            
            _waveIn?.Dispose();
            _waveIn = null;
            _memoryStream?.Dispose();
            _memoryStream = null;

            // Apply audio normalization if enabled
            if (NormalizeAudio && audioData != null && audioData.Length > 0)
            {
                var normalizedData = NormalizeWavAudio(audioData);
                if (normalizedData != null)
                {
                    audioData = normalizedData;
                }
            }

            // Apply audio compression if enabled (Opus preferred, MP3 fallback)
            if (CompressToMp3 && audioData != null && audioData.Length > 0)
            {
                LastWavSizeBytes = audioData.Length;
                var compressedAudio = ConvertWavToOpus(audioData);
                if (compressedAudio != null)
                {
                    LastRecordingFormat = "ogg";
                    LastCompressedSizeBytes = compressedAudio.Length;
                    return compressedAudio;
                }
                
                // Fall back to MP3 compression
                byte[]? mp3Data = ConvertWavToMp3(audioData);
                if (mp3Data != null)
                {
                    LastRecordingFormat = "mp3";
                    LastCompressedSizeBytes = mp3Data.Length;
                    return mp3Data;
                }
            }

            LastRecordingFormat = "wav";
            LastWavSizeBytes = audioData?.Length ?? 0;
            LastCompressedSizeBytes = audioData?.Length ?? 0;
            return audioData;
        }
        
        /// <summary>
        /// Stops recording and returns VAD-split audio chunks
        /// </summary>
        /// <returns>List of audio chunk data byte arrays (each chunk is a separate audio file)</returns>
        public List<byte[]> StopRecordingWithChunks()
        {
            if (!_isRecording)
                return new List<byte[]>();

            lock (_writerLock)
            {
                _isRecording = false;
            }
            _waveIn?.StopRecording();
            
            // Restore volumes of other apps immediately after recording stops
            if (DuckingMode != DuckingMode.None)
            {
                RestoreOtherApps();
            }
            
            // Fire recording stopped event immediately
            RecordingStopped?.Invoke();
            
            // Properly finalize WAV data before accessing
            _waveWriter?.Flush();
            _waveWriter?.Dispose();
            _waveWriter = null;
            
            byte[]? audioData = _memoryStream?.ToArray();
            
            _waveIn?.Dispose();
            _waveIn = null;
            _memoryStream?.Dispose();
            _memoryStream = null;

            if (audioData == null || audioData.Length == 0)
                return new List<byte[]>();

            // Split by VAD (silence detection)
            var chunks = SplitIntoChunksByVAD(audioData);
            
            // Apply compression to each chunk if enabled (Opus preferred, MP3 fallback)
            if (CompressToMp3)
            {
                // Try Opus first
                var opusChunks = new List<byte[]>();
                long opusTotalWav = 0;
                long opusTotalCompressed = 0;
                bool allOpus = chunks.Count > 0;
                
                foreach (var chunk in chunks)
                {
                    opusTotalWav += chunk.Length;
                    var opusData = ConvertWavToOpus(chunk);
                    if (opusData != null)
                    {
                        opusChunks.Add(opusData);
                        opusTotalCompressed += opusData.Length;
                    }
                    else
                    {
                        allOpus = false;
                        break;
                    }
                }
                
                if (allOpus)
                {
                    LastRecordingFormat = "ogg";
                    LastWavSizeBytes = opusTotalWav;
                    LastCompressedSizeBytes = opusTotalCompressed;
                    return opusChunks;
                }
                
                // Fall back to MP3 for all chunks
                var mp3Chunks = new List<byte[]>();
                long mp3TotalWav = 0;
                long mp3TotalCompressed = 0;
                
                foreach (var chunk in chunks)
                {
                    mp3TotalWav += chunk.Length;
                    var mp3Data = ConvertWavToMp3(chunk);
                    mp3Chunks.Add(mp3Data ?? chunk);
                    mp3TotalCompressed += (mp3Data ?? chunk).Length;
                }
                
                LastRecordingFormat = "mp3";
                LastWavSizeBytes = mp3TotalWav;
                LastCompressedSizeBytes = mp3TotalCompressed;
                return mp3Chunks;
            }

            LastRecordingFormat = "wav";
            long totalWavSize = chunks.Sum(c => c.Length);
            LastWavSizeBytes = totalWavSize;
            LastCompressedSizeBytes = totalWavSize;
            return chunks;
        }
        
        private bool _streamingEnabled = false;
        private readonly object _streamingLock = new();
        private MemoryStream? _currentChunkStream;
        private WaveFileWriter? _currentChunkWriter;
        private int _silenceFrameCount = 0;  // Consecutive silent frames
        private int _chunkSequenceNumber = 0;
        private int _emittedChunkCount;
        bool _chunkOpen;        bool _inSpeechRun;        long _currentChunkDataBytes;
        /// <summary>
        /// Starts streaming recording with VAD-based chunk detection
        /// Chunks are emitted via ChunkReady event when pause is detected
        /// </summary>
        public void StartStreamingRecording()
        {
            _streamingEnabled = true;
            _chunkSequenceNumber = 0;
            _emittedChunkCount = 0;
            _silenceFrameCount = 0;
            _chunkOpen = false;
            _inSpeechRun = false;
            _currentChunkDataBytes = 0;
            _paddingBuffer.Clear();
            _currentChunkStream = null;
            _currentChunkWriter = null;
            StartRecording();
        }
        
        /// <summary>
        /// Stops streaming recording and emits final chunk
        /// </summary>
        public byte[]? StopStreamingRecording()
        {
            // Capture callbacks run VAD under the same lock: no chunk writes while the final chunk is emitted
            lock (_streamingLock)
            {
                if (_chunkOpen && _currentChunkWriter != null)
                {
                    FinalizeCurrentChunk(force: true);
                }
                else if (_emittedChunkCount == 0 && _paddingBuffer.Count > 0)
                {
                    EmitPaddingBufferAsChunk();
                }
                _streamingEnabled = false;
                _chunkOpen = false;
                _inSpeechRun = false;
                _paddingBuffer.Clear();
            }
            LogToFile($"Streaming stopped: emitted {_emittedChunkCount} chunks (started {_chunkSequenceNumber})");
            return StopRecording(suppressTooSmallError: false);
        }
        
        // Padding buffer: max 6 frames × 50ms = 300ms lead-in.
        private const int PaddingBufferFrames = 6;
        /// <summary>
        /// Processes streaming audio with Voice Activity Detection
        /// Pause Threshold + Padding Buffer
        /// </summary>
        private void ProcessStreamingVAD(byte[] buffer, int bytesRecorded)
        {
            float frameRMS = CalculateFrameRMS(buffer, bytesRecorded);
            bool isSpeech = frameRMS >= VadThreshold;
            int silenceFramesNeeded = MinPauseDurationMs / 50;  // 50ms frames

            if (isSpeech)
            {
                _silenceFrameCount = 0;
                if (!_chunkOpen)
                {
                    StartNewChunk();
                    _chunkOpen = true;
                }
                if (!_inSpeechRun)
                {
                    // Speech onset - write the buffered lead-in first
                    while (_paddingBuffer.Count > 0)
                    {
                        var padData = _paddingBuffer.Dequeue();
                        _currentChunkWriter?.Write(padData, 0, padData.Length);
                        _currentChunkDataBytes += padData.Length;
                    }
                    _inSpeechRun = true;
                }
                _currentChunkWriter?.Write(buffer, 0, bytesRecorded);
                _currentChunkDataBytes += bytesRecorded;

                // Force-split chunks that reach MaxChunkDurationMs
                if (CurrentChunkDurationMs() >= MaxChunkDurationMs)
                {
                    FinalizeCurrentChunk(force: true);
                    _chunkOpen = false;
                    _inSpeechRun = false;
                    _silenceFrameCount = 0;
                    return;
                }
            }
            else
            {
                // No voice
                if (_chunkOpen && _inSpeechRun)
                {
                    // Inside a speech run - keep the silence until the pause is long enough
                    _currentChunkWriter?.Write(buffer, 0, bytesRecorded);
                    _currentChunkDataBytes += bytesRecorded;

                    _silenceFrameCount++;
                    if (_silenceFrameCount >= silenceFramesNeeded)
                    {
                        // Pause detected
                        _inSpeechRun = false;
                        _silenceFrameCount = 0;
                        // Emit only chunks that reached the minimum duration
                        if (CurrentChunkDurationMs() >= MinChunkDurationMs)
                        {
                            FinalizeCurrentChunk(force: false);
                            _chunkOpen = false;
                        }
                        // Otherwise the chunk keeps gathering speech after the pause
                    }
                }
                else
                {
                    // Not speaking - keep the most recent frames as lead-in padding
                    if (_paddingBuffer.Count >= PaddingBufferFrames)
                    {
                        _paddingBuffer.Dequeue();
                    }
                    var padCopy = new byte[bytesRecorded];
                    Array.Copy(buffer, padCopy, bytesRecorded);
                    _paddingBuffer.Enqueue(padCopy);
                }
            }
        }
        
        private double CurrentChunkDurationMs()
        {
            return _currentChunkDataBytes * 1000.0 / (SampleRate * 2);
        }
        
        private float CalculateFrameRMS(byte[] buffer, int bytesRecorded)
        {
            double sumSquares = 0;
            int sampleCount = bytesRecorded / 2;
            
            for (int i = 0; i < bytesRecorded; i += 2)
            {
                short sample = (short)((buffer[i]) | (buffer[i + 1] << 8));
                float normalized = sample / 32768f;
                sumSquares += normalized * normalized;
            }
            
            return (float)Math.Sqrt(sumSquares / sampleCount);
        }
        
        private void StartNewChunk()
        {
            _chunkSequenceNumber++;
            _currentChunkDataBytes = 0;
            _currentChunkStream = new MemoryStream();
            
            var format = new WaveFormat(SampleRate, BitsPerSample, Channels);
            _currentChunkWriter = new WaveFileWriter(_currentChunkStream, format);
        }
        
        private void FinalizeCurrentChunk(bool force = false)
        {
            if (_currentChunkWriter == null || _currentChunkStream == null)
                return;
                
            try
            {
                _currentChunkWriter.Flush();
                _currentChunkWriter.Dispose();
                _currentChunkWriter = null;
                
                byte[] chunkData = _currentChunkStream.ToArray();
                _currentChunkStream.Dispose();
                _currentChunkStream = null;
                
                // Check minimum chunk duration
                double durationMs = (chunkData.Length - 44) * 1000.0 / (SampleRate * 2);
                
                if (!force && durationMs < MinChunkDurationMs)
                {
                    LogToFile($"Chunk #{_chunkSequenceNumber} DISCARDED: too short ({durationMs:F0}ms < {MinChunkDurationMs}ms min)");
                    return;
                }
                
                // FORCE chunks (final chunk from StopStreamingRecording) should still be processed
                // Log if we're forcing a short chunk
                if (force && durationMs < MinChunkDurationMs)
                {
                    LogToFile($"Chunk #{_chunkSequenceNumber} FORCED: short ({durationMs:F0}ms) - final chunk, not discarding");
                }
                
                // Normalize chunk
                byte[] normalized = chunkData;
                if (NormalizeAudio)
                {
                    byte[]? norm = NormalizeWavAudio(chunkData);
                    if (norm != null)
                        normalized = norm;
                }
                
                LogToFile($"Chunk #{_chunkSequenceNumber} EMITTED: {durationMs:F0}ms, {normalized.Length / 1024.0:F1}KB");
                _emittedChunkCount++;

                
                // Emit chunk for async transcription
                ChunkReady?.Invoke(_chunkSequenceNumber, normalized);
            }
            catch (Exception)
            {
                _currentChunkWriter?.Dispose();
                _currentChunkWriter = null;
                _currentChunkStream?.Dispose();
                _currentChunkStream = null;
            }
        }

        /// <summary>
        /// Emits the padding buffer as a chunk when a very short utterance never
        /// opened a chunk of its own.
        /// </summary>
        private void EmitPaddingBufferAsChunk()
        {
            if (_paddingBuffer.Count == 0) return;
            try
            {
                _chunkSequenceNumber++;
                var format = new WaveFormat(SampleRate, BitsPerSample, Channels);
                using var mem = new MemoryStream();
                using (var wf = new WaveFileWriter(mem, format))
                {
                    while (_paddingBuffer.Count > 0)
                    {
                        var pd = _paddingBuffer.Dequeue();
                        wf.Write(pd, 0, pd.Length);
                    }
                    wf.Flush();
                    byte[]? wavData = mem.ToArray();
                    double durationMs = (wavData.Length - 44) * 1000.0 / (SampleRate * 2);
                    if (durationMs < 100) return;
                    byte[]? normalized = wavData;
                    if (NormalizeAudio)
                    {
                        var norm = NormalizeWavAudio(wavData);
                        if (norm != null) normalized = norm;
                    }
                    LogToFile($"Chunk #{_chunkSequenceNumber} FROM PADDING: {durationMs:F0}ms (very short utterance)");
                    _emittedChunkCount++;
                    ChunkReady?.Invoke(_chunkSequenceNumber, normalized!);
                }
            }
            catch (Exception)
            {
            }
        }

        #region Timer-Based Streaming
        
        private System.Threading.Timer? _chunkTimer;
        private MemoryStream? _timerChunkStream;
        private WaveFileWriter? _timerChunkWriter;
        private readonly object _timerChunkLock = new();
        private int _timerChunkSequenceNumber = 0;
        private int _timerEmittedChunkCount = 0;
        private bool _timerStreamingEnabled = false;
        
        /// <summary>
        /// Starts streaming recording with automatic chunk emission at TimerChunkIntervalMs intervals
        /// </summary>
        public void StartTimerBasedStreamingRecording()
        {
            _timerStreamingEnabled = true;
            _timerChunkSequenceNumber = 0;
            _timerEmittedChunkCount = 0;
            
            // Initialize first chunk
            lock (_timerChunkLock)
            {
                var format = new WaveFormat(SampleRate, BitsPerSample, Channels);
                _timerChunkStream = new MemoryStream();
                _timerChunkWriter = new WaveFileWriter(_timerChunkStream, format);
            }
            
            // Start timer for periodic chunk emission
            _chunkTimer = new System.Threading.Timer(
                OnTimerChunkInterval, 
                null, 
                TimerChunkIntervalMs,  // Initial delay
                TimerChunkIntervalMs   // Period
            );
            
            // Start recording
            StartRecording();
            if (!_isRecording)
            {
                // Microphone failed to open: the timer would keep firing with nothing to emit
                _chunkTimer.Dispose();
                _chunkTimer = null;
            }
            LogToFile($"Timer-based streaming STARTED (interval: {TimerChunkIntervalMs}ms)");
        }
        
        /// <summary>
        /// Timer callback - emits current chunk and starts new one
        /// </summary>
        private void OnTimerChunkInterval(object? state)
        {
            if (!_timerStreamingEnabled || !_isRecording)
                return;
                
            lock (_timerChunkLock)
            {
                // Emit current chunk and start new one
                EmitTimerChunk(force: false);
                StartNewTimerChunk();
            }
        }
        
        /// <summary>
        /// Starts collecting a new timer-based chunk
        /// </summary>
        private void StartNewTimerChunk()
        {
            _timerChunkSequenceNumber++;
            var format = new WaveFormat(SampleRate, BitsPerSample, Channels);
            _timerChunkStream = new MemoryStream();
            _timerChunkWriter = new WaveFileWriter(_timerChunkStream, format);
        }
        
        /// <summary>
        /// Emits the current timer-based chunk for processing
        /// </summary>
        private void EmitTimerChunk(bool force)
        {
            if (_timerChunkWriter == null || _timerChunkStream == null)
                return;
                
            try
            {
                _timerChunkWriter.Flush();
                _timerChunkWriter.Dispose();
                _timerChunkWriter = null;
                
                byte[] chunkData = _timerChunkStream.ToArray();
                _timerChunkStream.Dispose();
                _timerChunkStream = null;
                
                // Check minimum size (at least 500ms of audio)
                int dataSize = chunkData.Length - 44; // WAV header is 44 bytes
                double durationMs = dataSize * 1000.0 / (SampleRate * 2); // 2 bytes per sample (16-bit)
                
                // Skip periodic chunks shorter than 500ms
                if (!force && durationMs < 500)
                {
                    LogToFile($"Timer chunk #{_timerChunkSequenceNumber} SKIPPED: too short ({durationMs:F0}ms)");
                    return;
                }
                
                if (dataSize <= 0)
                    return;
                
                // Apply normalization if enabled
                byte[] normalizedData = chunkData;
                if (NormalizeAudio)
                {
                    byte[]? normalized = NormalizeWavAudio(chunkData);
                    if (normalized != null)
                        normalizedData = normalized;
                }
                
                LogToFile($"Timer chunk #{_timerChunkSequenceNumber} EMITTED: {durationMs:F0}ms, {normalizedData.Length / 1024.0:F1}KB");
                _timerEmittedChunkCount++;
                
                // Fire the chunk ready event
                ChunkReady?.Invoke(_timerChunkSequenceNumber, normalizedData);
            }
            catch (Exception ex)
            {
                LogToFile($"Timer chunk #{_timerChunkSequenceNumber} ERROR: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Process audio buffer for timer-based streaming mode
        /// </summary>
        private void ProcessTimerBasedStreaming(byte[] buffer, int bytesRecorded)
        {
            lock (_timerChunkLock)
            {
                if (_timerChunkWriter == null)
                    return;
                
                // Simply accumulate all audio - no VAD
                _timerChunkWriter.Write(buffer, 0, bytesRecorded);
            }
        }
        
        /// <summary>
        /// Stops timer-based streaming and emits final chunk
        /// </summary>
        public byte[]? StopTimerBasedStreamingRecording()
        {
            // Stop the timer
            _chunkTimer?.Dispose();
            _chunkTimer = null;
            
            lock (_timerChunkLock)
            {
                // Emit final chunk
                EmitTimerChunk(force: true);
                _timerChunkWriter?.Dispose();
                _timerChunkWriter = null;
                _timerChunkStream?.Dispose();
                _timerChunkStream = null;
            }
            
            _timerStreamingEnabled = false;
            LogToFile($"Timer-based streaming STOPPED: emitted {_timerEmittedChunkCount} chunks");
            
            // Return full recording for backup/debug purposes
            return StopRecording(suppressTooSmallError: false);
        }

        #endregion

        /// <summary>
        /// Splits audio data into chunks based on silence detection (VAD)
        /// </summary>
        public List<byte[]> SplitIntoChunksByVAD(byte[] wavData)
        {
            var chunks = new List<byte[]>();
            
            try
            {
                // Parse WAV header
                using var wavStream = new MemoryStream(wavData);
                using var reader = new WaveFileReader(wavStream);
                
                var format = reader.WaveFormat;
                if (format.BitsPerSample != 16 || format.Channels != 1)
                {
                    // For non-16bit mono audio, return as single chunk
                    chunks.Add(wavData);
                    return chunks;
                }
                
                int sampleRate = format.SampleRate;
                
                // 20ms frames (50 fps)
                int frameMs = 20;
                int framesPerSecond = 1000 / frameMs;  // 50 fps
                int samplesPerFrame = (sampleRate * frameMs) / 1000;  // 320 samples @ 16kHz
                
                // Pause and chunk durations in VAD frames
                int minSilenceFrames = (MinPauseDurationMs * framesPerSecond) / 1000;
                int paddingFrames = (ChunkPaddingMs * framesPerSecond) / 1000;
                int minChunkFrames = (MinChunkDurationMs * framesPerSecond) / 1000;
                
                // Read all audio data
                var allSamples = new List<short>();
                byte[] sampleBuffer = new byte[2];
                while (reader.Read(sampleBuffer, 0, 2) == 2)
                {
                    short sample = (short)(sampleBuffer[0] | (sampleBuffer[1] << 8));
                    allSamples.Add(sample);
                }
                
                if (allSamples.Count == 0)
                    return chunks;
                
                // Process VAD in 20ms frames
                int numVadFrames = (allSamples.Count + samplesPerFrame - 1) / samplesPerFrame;
                bool[] isSpeech = new bool[numVadFrames];
                
                // Detect speech in each 20ms frame
                for (int vadFrame = 0; vadFrame < numVadFrames; vadFrame++)
                {
                    int startSample = vadFrame * samplesPerFrame;
                    int endSample = Math.Min(startSample + samplesPerFrame, allSamples.Count);
                    
                    // Calculate RMS for this frame
                    double sumSquares = 0;
                    for (int i = startSample; i < endSample; i++)
                    {
                        float normalized = allSamples[i] / 32768f;
                        sumSquares += normalized * normalized;
                    }
                    float rms = (float)Math.Sqrt(sumSquares / (endSample - startSample));
                    
                    isSpeech[vadFrame] = rms >= VadThreshold;
                }
                
                // Find speech segments
                var segments = new List<(int start, int end)>();
                int? segmentStart = null;
                int silenceCount = 0;
                
                for (int i = 0; i < numVadFrames; i++)
                {
                    if (isSpeech[i])
                    {
                        if (segmentStart == null)
                            segmentStart = i;
                        silenceCount = 0;
                    }
                    else
                    {
                        if (segmentStart != null)
                        {
                            silenceCount++;
                            if (silenceCount >= minSilenceFrames)
                            {
                                segments.Add((segmentStart.Value, i - silenceCount));
                                segmentStart = null;
                                silenceCount = 0;
                            }
                        }
                    }
                }
                
                // Add final segment
                if (segmentStart != null)
                {
                    segments.Add((segmentStart.Value, numVadFrames - 1));
                }
                
                if (segments.Count == 0)
                {
                    return chunks;
                }
                
                if (segments.Count == 1)
                {
                    chunks.Add(wavData);
                    return chunks;
                }
                
                // Merge segments shorter than MinChunkDurationMs with the previous one
                var mergedSegments = new List<(int start, int end)>();
                foreach (var seg in segments)
                {
                    int segDuration = seg.end - seg.start;
                    if (segDuration < minChunkFrames && mergedSegments.Count > 0)
                    {
                        // Merge with previous segment
                        var last = mergedSegments[mergedSegments.Count - 1];
                        mergedSegments[mergedSegments.Count - 1] = (last.start, seg.end);
                    }
                    else if (segDuration >= minChunkFrames)
                    {
                        mergedSegments.Add(seg);
                    }
                    // else skip very short segments
                }
                
                // If no valid segments after merging, return original as single chunk
                if (mergedSegments.Count <= 1)
                {
                    chunks.Add(wavData);
                    return chunks;
                }
                
                // Extract chunks with VAD frame padding
                foreach (var seg in mergedSegments)
                {
                    int chunkStartVadFrame = Math.Max(0, seg.start - paddingFrames);
                    int chunkEndVadFrame = Math.Min(numVadFrames - 1, seg.end + paddingFrames);
                    
                    int chunkStartSample = chunkStartVadFrame * samplesPerFrame;
                    int chunkEndSample = Math.Min((chunkEndVadFrame + 1) * samplesPerFrame, allSamples.Count);
                    
                    // Extract samples for this chunk
                    var chunkSamples = allSamples.GetRange(chunkStartSample, chunkEndSample - chunkStartSample);
                    
                    // Normalize each chunk so speech fills ~98% of dynamic range
                    int peak = 1;
                    foreach (var s in chunkSamples)
                    {
                        int mag = Math.Abs((int)s);
                        if (mag > peak) peak = mag;
                    }
                    float chunkGain = Math.Min(MaxNormalizationGain, 32000f / peak);
                    if (chunkGain < 1f) chunkGain = 1f;
                    
                    // Create chunk data
                    using var chunkStream = new MemoryStream();
                    using var writer = new WaveFileWriter(chunkStream, format);
                    
                    foreach (var sample in chunkSamples)
                    {
                        short gained = (short)Math.Clamp((int)(sample * chunkGain), -32768, 32767);
                        writer.WriteSample(gained / 32768f);
                    }
                    
                    writer.Flush();
                    chunks.Add(chunkStream.ToArray());
                }
                
                return chunks;
            }
            catch (Exception)
            {
                // Fallback: return as single chunk
                chunks.Clear();
                chunks.Add(wavData);
                return chunks;
            }
        }

        /// <summary>
        /// Normalizes audio levels in WAV data.
        /// </summary>
        private byte[]? NormalizeWavAudio(byte[] wavData, float? maxGainOverride = null)
            => AudioProcessor.NormalizeWavAudio(wavData,
                NormalizationTargetDb,
                maxGainOverride ?? MaxNormalizationGain);

        /// <summary>
        /// Converts raw WAV audio data to MP3 for compression.
        /// </summary>
        private byte[]? ConvertWavToMp3(byte[] wavData)
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using var wavStream = new MemoryStream(wavData);
                using var reader = new WaveFileReader(wavStream);
                using var mp3Stream = new MemoryStream();
                
                using (var writer = new LameMP3FileWriter(mp3Stream, reader.WaveFormat, 64, null))
                {
                    reader.CopyTo(writer);
                }
                
                sw.Stop();
                return mp3Stream.ToArray();
            }
            catch (Exception)
            {
                // Compression failed
                return null;
            }
        }

        /// <summary>
        /// Compresses a WAV recording to Opus in an Ogg container at the configured bitrate.
        /// Supported rates: 8/12/16/24/48 kHz.
        /// </summary>
        private byte[]? ConvertWavToOpus(byte[] wavData)
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using var wavStream = new MemoryStream(wavData);
                using var reader = new WaveFileReader(wavStream);
                var format = reader.WaveFormat;
                bool supportedRate = format.SampleRate == 8000 || format.SampleRate == 12000
                    || format.SampleRate == 16000 || format.SampleRate == 24000 || format.SampleRate == 48000;
                if (format.Encoding != WaveFormatEncoding.Pcm ||
                    format.BitsPerSample != 16 ||
                    format.Channels != 1 ||
                    !supportedRate)
                {
                    LogToFile($"OPUS FALLBACK: неподдерживаемый WAV ({format.SampleRate}Hz, {format.Channels}ch, {format.BitsPerSample}bit, enc={format.Encoding}) → MP3");
                    return null;
                }
                var pcmBytes = new byte[reader.Length];
                int read = 0;
                while (read < pcmBytes.Length)
                {
                    int got = reader.Read(pcmBytes, read, pcmBytes.Length - read);
                    if (got <= 0) break;
                    read += got;
                }
                int sampleCount = read / 2;
                if (sampleCount == 0)
                {
                    LogToFile("OPUS FALLBACK: в WAV нет сэмплов → MP3");
                    return null;
                }
                var pcm = new short[sampleCount];
                Buffer.BlockCopy(pcmBytes, 0, pcm, 0, sampleCount * 2);
                var encoder = new OpusEncoder(format.SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP)
                {
                    Bitrate = SettingsService.OpusBitrate
                };
                using var outStream = new MemoryStream();
                var oggWriter = new OpusOggWriteStream(encoder, outStream, null, 0);
                oggWriter.WriteSamples(pcm, 0, pcm.Length);
                oggWriter.Finish();
                byte[] data = outStream.ToArray();
                sw.Stop();
                if (data.Length == 0)
                {
                    LogToFile("OPUS FALLBACK: кодер вернул пустой файл → MP3");
                    return null;
                }
                LogToFile($"OPUS OK: WAV {wavData.Length / 1024.0:F1} KB → Ogg {data.Length / 1024.0:F1} KB " +
                          $"({(double)wavData.Length / data.Length:F1}x) за {sw.ElapsedMilliseconds}мс");
                return data;
            }
            catch (Exception ex)
            {
                // Codec unavailable or encode failed — caller falls back to MP3
                LogToFile($"OPUS FALLBACK: сбой кодека ({ex.GetType().Name}: {ex.Message}) → MP3");
                return null;
            }
        }

        /// <summary>
        /// Last data callback time for health monitoring
        /// </summary>
        private DateTime _lastDataTime = DateTime.Now;
        
        /// <summary>
        /// Count of data callbacks for debugging
        /// </summary>
        private int _dataCallbackCount = 0;
        
        /// <summary>
        /// Total bytes recorded for debugging
        /// </summary>
        private long _totalBytesRecorded = 0;
        
        /// <summary>
        /// Did the capture device raise an error during recording?
        /// </summary>
        private bool _recordingHadError = false;
        private string? _recordingErrorMessage = null;
        private readonly object _writerLock = new();
        
        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            if (_waveWriter != null && _isRecording)
            {
                // Track data flow
                _totalBytesRecorded += e.BytesRecorded;
                _dataCallbackCount++;
                _lastDataTime = DateTime.Now;
                
                lock (_writerLock)
                {
                    // StopRecording may have flipped the flag and disposed the writer since the check above
                    if (!_isRecording) return;
                    _waveWriter.Write(e.Buffer, 0, e.BytesRecorded);
                }

                float maxLevel = 0;

                for (int i = 0; i < e.BytesRecorded; i += 2)
                {
                    short sample = (short)((e.Buffer[i]) | (e.Buffer[i + 1] << 8));
                    float normalized = Math.Abs(sample / 32768f);
                    
                    if (normalized > maxLevel)
                        maxLevel = normalized;
                }

                // Track maximum audio level during entire recording
                if (maxLevel > LastMaxAudioLevel)
                    LastMaxAudioLevel = maxLevel;

                AudioLevelChanged?.Invoke(maxLevel);
                
                // If streaming mode is enabled, process for chunk emission
                lock (_streamingLock)
                {
                    if (_streamingEnabled)
                    {
                        ProcessStreamingVAD(e.Buffer, e.BytesRecorded);
                    }
                }
                
                // Timer-based streaming - accumulate all audio for periodic emission
                if (_timerStreamingEnabled)
                {
                    ProcessTimerBasedStreaming(e.Buffer, e.BytesRecorded);
                }
                
                // Overlap-based streaming - process windows for overlapping transcription
                if (_overlapEnabled)
                {
                    ProcessOverlapStreaming(e.Buffer, e.BytesRecorded);
                }
            }
        }
        
        #region Overlap-Based Streaming
        
        /// <summary>
        /// Enable overlap-based streaming where chunks overlap by (Chunk - Step) seconds.
        /// This ensures no words are lost at chunk boundaries.
        /// </summary>
        public void StartOverlapStreamingRecording()
        {
            _overlapEnabled = true;
            _overlapSeq = 0;
            _overlapNextStart = 0;
            _overlapPcm = new MemoryStream();
            StartRecording();
            LogToFile($"Overlap streaming STARTED (chunk={OverlapChunkSeconds}s, step={OverlapStepSeconds}s, overlap={OverlapChunkSeconds - OverlapStepSeconds}s)");
        }
        
        private void ProcessOverlapStreaming(byte[] buffer, int bytesRecorded)
        {
            lock (_overlapLock)
            {
                if (_overlapPcm == null)
                    return;
                _overlapPcm.Write(buffer, 0, bytesRecorded);
                
                long bps = OverlapBytesPerSec;
                long winLen = (long)OverlapChunkSeconds * bps;
                long stepDist = (long)OverlapStepSeconds * bps;
                
                while (_overlapPcm.Length >= _overlapNextStart + winLen)
                {
                    EmitOverlapWindow(_overlapNextStart, winLen, force: false);
                    _overlapNextStart += stepDist;
                }
            }
        }
        
        /// <summary>
        /// Emits the remainder of the recording as overlapping pieces of about
        /// TailPieceSeconds each (at least 30 seconds), so a long tail is not sent
        /// as one huge request.
        /// </summary>
        private void EmitTailInPieces(long start, long len, long bps)
        {
            long pieceLen = (long)Math.Max(1, TailPieceSeconds) * bps;
            long overlapBytes = (long)Math.Max(0, OverlapChunkSeconds - OverlapStepSeconds) * bps;
            if (pieceLen <= overlapBytes || len <= pieceLen)
            {
                EmitOverlapWindow(start, len, force: true);
                return;
            }
            
            // First pass — how many pieces would naturally stack over the whole tail.
            long step = pieceLen - overlapBytes;
            long tailEnd = start + len;
            int naturalN = 0;
            for (long cursor = start; cursor < tailEnd; cursor += step)
            {
                long segLen = Math.Min(pieceLen, tailEnd - cursor);
                naturalN++;
                if (cursor + segLen >= tailEnd) break;
            }
            
            // Reduce the piece count until each piece is at least 30 seconds long.
            long minPiece = 30L * bps;
            int n = naturalN;
            long outPieceLen = len;
            for (; n > 1; n--)
            {
                outPieceLen = (len + overlapBytes * (n - 1)) / n;
                if (outPieceLen >= minPiece) break;
            }
            
            int pieces = 0;
            if (n <= 1)
            {
                EmitOverlapWindow(start, len, force: true);
                pieces = 1;
            }
            else
            {
                long outStep = outPieceLen - overlapBytes;   // > 0: outPieceLen >= minPiece
                long cursor = start;
                for (int i = 0; i < n; i++)
                {
                    long segLen = i == n - 1 ? tailEnd - cursor : outPieceLen;
                    EmitOverlapWindow(cursor, segLen, force: true);
                    pieces++;
                    cursor += outStep;
                }
            }
            LogToFile($"Хвост записи разбит на {pieces} кусков (~{(double)outPieceLen/bps:F0}с каждый) — уйдут на распознавание разом");
        }
        
        private void EmitOverlapWindow(long start, long len, bool force)
        {
            if (_overlapPcm == null)
                return;
            long available = _overlapPcm.Length - start;
            long length = Math.Min(len, available);
            if (length <= 0)
                return;
            long bps = OverlapBytesPerSec;
            double durSec = (double)length / bps;
            if (!force && durSec < 1.0)
                return;
            
            byte[] data = _overlapPcm.GetBuffer();
            
            // Skip windows that contain no speech
            int windowPeak = PeakOfPcm(data, (int)start, (int)length);
            if (windowPeak < SilentWindowPeak)
            {
                _overlapSeq++;
                LogToFile($"Overlap chunk #{_overlapSeq} ПРОПУЩЕН: речи нет (пик {windowPeak} < {SilentWindowPeak}), {durSec:F1}s");
                return;
            }
            
            byte[]? result;
            try
            {
                result = PcmToWav(data, (int)start, (int)length);
            }
            catch (Exception)
            {
                return;
            }
            if (NormalizeAudio)
            {
                var n = NormalizeWavAudio(result, StreamingMaxGain);
                if (n != null && n.Length > 0)
                    result = n;
            }
            
            _overlapSeq++;
            LogToFile($"Overlap chunk #{_overlapSeq} EMITTED: {durSec:F1}s ({result.Length / 1024.0:F1}KB) " +
                      $"[{(double)start / bps:F0}-{(double)(start + length) / bps:F0}s]");
            ChunkReady?.Invoke(_overlapSeq, result);
        }
        
        /// <summary>
        /// Stops overlap streaming and returns the full recording (for debug save).
        /// The final partial window is emitted (in pieces) when emitTail is set
        /// and it holds more than half a second of audio.
        /// </summary>
        public byte[]? StopOverlapStreamingRecording(bool emitTail = true)
        {
            lock (_overlapLock)
            {
                if (emitTail && _overlapEnabled && _overlapPcm != null)
                {
                    long bps = OverlapBytesPerSec;
                    long tailLen = _overlapPcm.Length - _overlapNextStart;
                    if (tailLen > bps / 2)
                        EmitTailInPieces(_overlapNextStart, tailLen, bps);
                }
                _overlapEnabled = false;
            }
            LogToFile($"Overlap streaming stopped: emitted {_overlapSeq} chunks");
            
            // Return full recording for debug/backup
            var fullData = StopRecording(suppressTooSmallError: false);
            
            // Cleanup overlap resources
            lock (_overlapLock)
            {
                _overlapPcm?.Dispose();
                _overlapPcm = null;
            }
            
            return fullData;
        }
        
        #endregion
        
        private readonly object _overlapLock = new();
        private bool _overlapEnabled;
        /// <summary>
        /// In-memory PCM buffer for the current recording session (Overlap mode)
        /// </summary>
        private MemoryStream? _overlapPcm;
        /// <summary>
        /// Start offset (in bytes) of the next overlap window
        /// </summary>
        private long _overlapNextStart;
        private int _overlapSeq;
        /// <summary>
        /// Window duration in seconds (Chunk).
        /// </summary>
        public int OverlapChunkSeconds { get; set; } = 60;
        /// <summary>
        /// Window shift step in seconds (Step)
        /// </summary>
        public int OverlapStepSeconds { get; set; } = 52;
        /// <summary>
        /// Target length in seconds of the pieces the recording tail is split into
        /// </summary>
        public int TailPieceSeconds { get; set; } = 40;

        private long OverlapBytesPerSec => SampleRate * Channels * (BitsPerSample / 8);

        /// <summary>
        /// Maximum 16-bit sample amplitude in the PCM range [offset, offset+count)
        /// </summary>
        private static int PeakOfPcm(byte[] pcm, int offset, int count)
        {
            int peak = 0;
            int end = Math.Min(offset + count, pcm.Length - 1);
            for (int i = offset; i < end; i += 2)
            {
                int magnitude = Math.Abs((int)(short)(pcm[i] | (pcm[i + 1] << 8)));
                if (magnitude > peak)
                    peak = magnitude;
            }
            return peak;
        }

        /// <summary>
        /// Wraps a range of PCM data into WAV bytes
        /// </summary>
        private byte[] PcmToWav(byte[] pcm, int offset, int count)
        {
            var memoryStream = new System.IO.MemoryStream();
            var writer = new WaveFileWriter(memoryStream,
                new WaveFormat(SampleRate, BitsPerSample, Channels));
            writer.Write(pcm, offset, count);
            writer.Flush();
            byte[] result = memoryStream.ToArray();
            writer.Dispose();
            return result;
        }

        private void OnRecordingStoppedInternal(object? sender, NAudio.Wave.StoppedEventArgs e)
        {
            if (e.Exception != null)
            {
                _recordingHadError = true;
                _recordingErrorMessage = e.Exception.Message;
                RecordingError?.Invoke($"Recording stopped unexpectedly: {e.Exception.Message}");
            }
        }

        private void DuckOtherApps()
        {
            try
            {
                _originalVolumes.Clear();
                
                // Use default endpoint for system-wide volume control
                _deviceEnumerator = new MMDeviceEnumerator();
                var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var sessions = device.AudioSessionManager.Sessions;
                var currentProcess = Process.GetCurrentProcess();
                
                // Calculate ducking factor: 0 for Full, otherwise derived from DuckingLevel
                float duckingFactor = DuckingMode == DuckingMode.Full 
                    ? 0f  // Completely mute other apps
                    : Math.Max(0f, 1f - (DuckingLevel / 100f));  // Custom ducking level from settings
                
                
                // Enumerate all audio sessions
                for (int i = 0; i < sessions.Count; i++)
                {
                    var session = sessions[i];
                    var processId = (int)session.GetProcessID;
                    
                    // Skip current process (we want to keep our app's audio, e.g., sound cues)
                    if (processId == currentProcess.Id || processId == 0)
                        continue;
                    
                    // Get current volume and save it
                    float currentVolume = session.SimpleAudioVolume.Volume;
                    _originalVolumes[processId] = currentVolume;
                    
                    // Apply ducking: reduce volume
                    float newVolume = currentVolume * duckingFactor;
                    session.SimpleAudioVolume.Volume = newVolume;
                    
                }
                
            }
            catch (Exception)
            {
                // Ducking is not critical - continue even if it fails
            }
        }
        
        private void RestoreOtherApps()
        {
            try
            {
                if (_deviceEnumerator == null)
                    return;

                var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var sessions = device.AudioSessionManager.Sessions;
                
                // Restore each application's volume
                for (int i = 0; i < sessions.Count; i++)
                {
                    var session = sessions[i];
                    var processId = (int)session.GetProcessID;
                    
                    if (_originalVolumes.TryGetValue(processId, out float originalVolume))
                    {
                        session.SimpleAudioVolume.Volume = originalVolume;
                    }
                }
                
                _originalVolumes.Clear();
                _deviceEnumerator?.Dispose();
                _deviceEnumerator = null;
                
            }
            catch (Exception)
            {
                // Restore is not critical - continue even if it fails
            }
        }

        public void Dispose()
        {
            if (_isRecording)
            {
                StopRecording();
            }
            
            _chunkTimer?.Dispose();
            _waveIn?.Dispose();
            _waveWriter?.Dispose();
            _memoryStream?.Dispose();
        }
    }
}

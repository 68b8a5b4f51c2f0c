/*
 * Applies a downloaded update archive to an installed application folder, then restarts the
 * application. Main validates the arguments and paths, waits for the given process to exit, checks
 * write access, extracts the archive to a temporary folder, copies every extracted file over the
 * application folder and launches VALBEREL.exe. Each outcome is logged through Log and summarised
 * by WriteResult in a result file. Fail centralises the error exits, so every failure both logs
 * and writes a result code and returns 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Threading;

namespace VALBEREL.Updater;

/// <summary>
/// Применяет скачанное обновление.
/// Аргументы: {архив.zip} {папка приложения} {pid процесса}.
/// Ждёт закрытия процесса, распаковывает архив, заменяет файлы поверх
/// (как распаковка zip), перезапускает VALBEREL.exe. Пишет подробный лог.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Used in seconds by the wait and by the failure message; WaitForExit converts it to 60000 ms.
    /// </summary>
    private const int WaitTimeoutSec = 60;

    private static int Main(string[] args)
    {
        string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "Valberel", "Logs");
        Directory.CreateDirectory(logDir);
        // Must be set before the first Log call, or log lines reach only the console because the
        // file append fails and is swallowed.
        _logPath = Path.Combine(logDir, "VALBEREL_updater.log");
        // Rewritten on every run, so it always describes the latest attempt.
        string resultPath = Path.Combine(logDir, "updater-result.txt");

        Log("=== VALBEREL Updater 2.0 запущен ===");
        Log("Аргументы: " + string.Join(" | ", args));

        // Arguments beyond the third are ignored.
        if (args.Length < 3)
            return Fail(resultPath, "bad_args", $"Ожидалось 3 аргумента, получено {args.Length}");

        string zip = args[0];
        string appDir = args[1];
        if (!int.TryParse(args[2], out int pid))
            return Fail(resultPath, "bad_args", "Некорректный идентификатор процесса: " + args[2]);

        try
        {
            if (!File.Exists(zip))
                return Fail(resultPath, "zip_missing", "Архив обновления не найден: " + zip);
            if (!Directory.Exists(appDir))
                return Fail(resultPath, "appdir_missing", "Папка приложения не найдена: " + appDir);

            // 1. ждём закрытия приложения
            if (!WaitForExit(pid))
                return Fail(resultPath, "app_still_running",
                    $"Приложение (PID {pid}) не закрылось за {WaitTimeoutSec} с");

            // 2. проверки ДО захода в прод-папку
            if (!CanWrite(appDir, out string writeErr))
                return Fail(resultPath, "no_write_access", "Нет прав на запись в " + appDir + ": " + writeErr);

            // 3. распаковка во временную папку ВНУТРИ temp
            string tmp = Path.Combine(Path.GetTempPath(), "VALBEREL_update_" +
                         Guid.NewGuid().ToString("N")[..8]);
            // The folder name gets the first 8 hex characters of a new GUID, so concurrent or
            // leftover runs do not collide.
            Log("Распаковка во временную папку: " + tmp);
            try { ZipFile.ExtractToDirectory(zip, tmp); }
            catch (Exception ex)
            {
                // Removes whatever was partially extracted before reporting.
                TryDelete(tmp);
                return Fail(resultPath, "extract_failed", "Не удалось распаковать архив: " + ex.Message);
            }

            // 4. файлы лежат в корне архива; проверяем по VALBEREL.exe
            if (!File.Exists(Path.Combine(tmp, "VALBEREL.exe")))
            {
                TryDelete(tmp);
                return Fail(resultPath, "bad_package",
                    "В архиве нет VALBEREL.exe — обновление отменено");
            }

            // 5. копируем поверх (как распаковка zip). Если заменить файл не
            // удалось (заблокирован) — это НЕ тихая потеря: считаем и отчитаемся.
            int copied = 0, skipped = 0;
            // Recursive listing plus GetRelativePath keeps the archive's subfolder layout under
            // appDir; existing files that the archive does not contain are left in place.
            foreach (string src in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(tmp, src);
                string dst = Path.Combine(appDir, rel);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(src, dst, overwrite: true);
                    copied++;
                }
                catch (Exception ex)
                {
                    // A locked file does not abort the loop; the remaining files are still
                    // attempted.
                    skipped++;
                    Log($"  не удалось заменить {rel}: {ex.GetType().Name}: {ex.Message}");
                }
            }
            // The temp copy is removed before relaunch, whatever the copy outcome.
            TryDelete(tmp);
            Log($"Заменено файлов: {copied}, пропущено: {skipped}");

            // A partial replacement still counts as success: copied=40, skipped=2 continues and
            // ends with "ok" and skipped=2 in the result file.
            if (skipped > 0 && copied == 0)
                return Fail(resultPath, "copy_failed", "Не заменён ни один файл — обновление не применилось");

            // 6. запускаем новую версию
            string exe = Path.Combine(appDir, "VALBEREL.exe");
            try
            {
                // Shell execute starts the app without waiting, so the updater exits while the new
                // version runs.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = true,
                    WorkingDirectory = appDir
                });
                Log("Приложение запущено: " + exe);
            }
            catch (Exception ex)
            {
                // The counts are passed on because the files were already replaced.
                return Fail(resultPath, "relaunch_failed",
                    "Файлы обновлены, но приложение не запустилось: " + ex.Message,
                    copied, skipped);
            }

            WriteResult(resultPath, "ok", $"Обновление применено: заменено {copied}, пропущено {skipped}",
                        copied, skipped);
            Log("=== Готово ===");
            // The only path that returns exit code 0.
            return 0;
        }
        catch (Exception ex)
        {
            // Catches anything the inner steps did not handle, such as errors from the existence
            // checks or from creating directories.
            return Fail(resultPath, "unexpected", ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>true — процесс завершился (или его уже нет); false — таймаут.</summary>
    private static bool WaitForExit(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this id, which is
            // treated as already closed.
            var p = Process.GetProcessById(pid);
            Log($"Жду закрытия приложения (PID {pid})...");
            if (!p.WaitForExit(WaitTimeoutSec * 1000))
                return false;
        }
        catch (ArgumentException) { Log($"Процесс {pid} уже закрыт"); }
        catch (Exception ex) { Log($"Не удалось дождаться процесса {pid} ({ex.GetType().Name}: {ex.Message}) — продолжаю"); }

        // Reached after a normal exit or a caught exception, but not after a timeout.
        Thread.Sleep(1200); // запас: файлы ещё отпускаются после закрытия процесса
        return true;
    }

    private static bool CanWrite(string appDir, out string error)
    {
        error = "";
        try
        {
            string probe = Path.Combine(appDir, ".valberel-write-probe");
            // Writes and then deletes a real file, so the result reflects actual permissions
            // rather than folder attributes.
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; return false; }
    }

    private static int Fail(string resultPath, string code, string message,
                            int copied = 0, int skipped = 0)
    {
        Log("ОТКАЗ [" + code + "]: " + message);
        WriteResult(resultPath, code, message, copied, skipped);
        // Every failure exit returns 1.
        return 1;
    }

    private static void WriteResult(string path, string code, string message,
                                    int copied = 0, int skipped = 0)
    {
        try
        {
            // Four lines are written: the code, the local timestamp, the message, and the copied
            // and skipped counts.
            File.WriteAllText(path,
                $"{code}\n{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{message}\ncopied={copied};skipped={skipped}\n");
        }
        catch { }
    }

    private static void TryDelete(string dir)
    {
        // Errors are swallowed, so a locked temp folder may be left behind without notice.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }

    private static void Log(string message)
    {
        // Each line is appended with a timestamp and CRLF, and is also echoed to the console even
        // if the file write fails.
        try { File.AppendAllText(_logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n"); } catch { }
        Console.WriteLine(message);
    }

    private static string _logPath = "";
}

/*
 * `--update`: installs the update that the tray agent's sync asked for or, with none pending, the
 * newer release found by the nightly check. The download must match its size and SHA-256 before
 * the setup runs. Each try is recorded in update-result.json and update.log; a failed one counts an
 * attempt, and after UpdatePlanner.MaxAttempts the request is given up.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using KidsTime.Agent.Core;
using KidsTime.Shared;

namespace KidsTime.Agent;

public static class Updater
{
    public static async Task<int> RunAsync(AgentFiles files, string? server)
    {
        // Updater messages go to update.log through Log.Append, not to the agent log.
        void Write(string message) => Log.Append(files.UpdateLogFile, message);
        Directory.CreateDirectory(files.StateFolder);

        // A request saved by sync takes priority. The nightly release check runs only when no
        // request is pending.
        var request = files.LoadUpdateRequest();
        try
        {
            if (request == null)
            {
                // The server argument falls back to device.json. With neither there is nothing to
                // check.
                server ??= files.LoadDevice()?.ServerUrl;
                // The check runs at most once a day. A last check 20 hours ago skips this run.
                if (server == null || DateTime.Now - files.LastNightlyCheck() < TimeSpan.FromDays(1))
                {
                    Write("обновлений не ждём");
                    return 0;
                }

                using var response = await AgentService.Http.GetAsync(server.TrimEnd('/') + "/api/agent/release");
                // A 404 means there is no release. Any other failure status throws into the catch
                // below.
                var release = response.StatusCode == HttpStatusCode.NotFound
                    ? null
                    : JsonSerializer.Deserialize<AgentRelease>(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync(), AgentFiles.Json);
                // The check time is saved even when nothing newer exists, so a second run within a
                // day makes no request.
                files.SaveNightlyCheck(DateTime.Now);
                if (release == null || !UpdatePlanner.IsNewer(release.Version, AgentService.Version))
                {
                    Write($"новой версии нет, стоит {AgentService.Version}");
                    return 0;
                }
                // A nightly find becomes a request with zero attempts. If installing it fails,
                // Fail saves it, and later runs take the pending-request path.
                request = new UpdateRequest(release.Version, release.Url, release.Sha256, release.Size, DateTime.Now, false, 0);
            }

            Write($"устанавливаю {request.Version} из {request.Url}");
            var failure = await InstallAsync(files, request);
            if (failure == null)
            {
                files.SaveUpdateResult(new UpdateResult(request.Version, true, "установлено", DateTime.Now));
                files.DeleteUpdateRequest();
                Write($"версия {request.Version} установлена");
                return 0;
            }
            Fail(files, request, failure);
            Write($"не удалось установить {request.Version}: {failure}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Write($"ошибка обновления: {e.Message}");
            // The request is null when the failure came during the nightly check, and then no
            // attempt is counted.
            if (request != null) Fail(files, request, e.Message);
        }
        return 1;
    }

    static async Task<string?> InstallAsync(AgentFiles files, UpdateRequest request)
    {
        var bytes = await AgentService.Http.GetByteArrayAsync(request.Url);
        // The size check runs first, before the hash is computed.
        if (bytes.Length != request.Size) return $"размер {bytes.Length} вместо {request.Size}";
        using var sha256 = SHA256.Create();
        // The hash is upper-case hex without dashes. It is compared ignoring case, so a lower-case
        // Sha256 also matches.
        var hash = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "");
        if (!hash.Equals(request.Sha256, StringComparison.OrdinalIgnoreCase)) return "контрольная сумма не совпала";

        Directory.CreateDirectory(files.UpdatesFolder);
        // The setup file is named after the URL path, so ".../download/setup.exe" is saved as
        // updates/setup.exe.
        var setup = Path.Combine(files.UpdatesFolder, Path.GetFileName(new Uri(request.Url).LocalPath));
        File.WriteAllBytes(setup, bytes);

        // UseShellExecute must be false for the output to be redirected.
        using var process = Process.Start(new ProcessStartInfo(setup)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Both streams are read asynchronously before WaitForExit, so setup cannot stall on a full
        // output pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        File.AppendAllText(files.UpdateSetupLog, await output + await errors);
        return process.ExitCode == 0 ? null : $"установщик вернул код {process.ExitCode}";
    }

    static void Fail(AgentFiles files, UpdateRequest request, string message)
    {
        // If MaxAttempts were 3, a failure at 0 attempts would save the request with 1, and a
        // failure at 2 would delete it.
        var attempts = request.Attempts + 1;
        files.SaveUpdateResult(new UpdateResult(request.Version, false, message, DateTime.Now));
        if (attempts >= UpdatePlanner.MaxAttempts) files.DeleteUpdateRequest();
        else files.SaveUpdateRequest(request with { Attempts = attempts });
    }
}

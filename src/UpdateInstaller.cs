/*
 * Verifies a downloaded executable and hands the replacement of the running executable to a second
 * process started from that download. LaunchAsync checks paths, product name, version and hash. It
 * then starts the download with the target path, its own process id, start time and both hashes,
 * and waits for a "ready" file. ApplyAsync, running in that helper, repeats the checks, writes
 * "ready", waits for the parent to exit, backs up the old executable and moves a copy of itself
 * over it. It then restarts the target and waits for the started- file that StartupSignal writes.
 * If anything fails after the swap, it restores the backup and restarts with --update-failed.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Jalvavel.Subtitle;

/// <summary>
/// The helper's arguments: the executable to replace, the parent's id and UTC start ticks, and the
/// hashes of the old and new executable. They are parsed before any file is opened.
/// </summary>
internal sealed record UpdateInstallPlan(string Target, int ParentId, long ParentStartedAt, string OldHash,
    string NewHash);

internal static class UpdateInstaller
{
    /// <summary>
    /// Returns the SHA-256 as 64 uppercase hex characters, so every caller compares hashes
    /// case-insensitively; throws if the file cannot be opened.
    /// </summary>
    internal static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Throws InvalidDataException unless both paths are fully qualified, both end in .exe, the
    /// source lies under the update root, and source and target differ.
    /// </summary>
    internal static void ValidatePaths(string source, string target, string updateRoot)
    {
        if (!Path.IsPathFullyQualified(source) || !Path.IsPathFullyQualified(target)) throw new InvalidDataException();
        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);
        // The trailing separator stops a sibling folder with a longer name from passing the prefix
        // test: a root of C:\Up does not accept C:\Update\a.exe.
        string root = Path.GetFullPath(updateRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!source.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || !Path.GetExtension(source).Equals(".exe", StringComparison.OrdinalIgnoreCase)
            || !Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase)
            || source.Equals(target, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException();
    }

    internal static void ValidateParent(UpdateInstallPlan plan, string parentPath, long parentStartedAt)
    {
        // An exact match on start-time ticks guards against the process id having been reused by a
        // different process; the target must also be the parent's own executable.
        if (plan.ParentId <= 0 || plan.ParentStartedAt != parentStartedAt
            || !Path.GetFullPath(plan.Target).Equals(Path.GetFullPath(parentPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException();
    }

    internal static void ValidateProductIdentity(string? targetProduct, string? updateProduct)
    {
        // A null product name also fails this check.
        if (targetProduct != "Jalvavel.Subtitle" || updateProduct != "Jalvavel.Subtitle")
            throw new InvalidDataException();
    }

    internal static async Task LaunchAsync(DownloadedUpdate update)
    {
        string target = Environment.ProcessPath ?? throw new InvalidOperationException();
        ValidatePaths(update.Path, target, AppUpdater.UpdateRoot);
        var info = FileVersionInfo.GetVersionInfo(update.Path);
        ValidateProductIdentity(FileVersionInfo.GetVersionInfo(target).ProductName, info.ProductName);
        if (info.ProductName != "Jalvavel.Subtitle" || !Version.TryParse(info.FileVersion, out Version? reported)
            || reported.Major != update.Release.Version.Major || reported.Minor != update.Release.Version.Minor
            || reported.Build != update.Release.Version.Build
            || !HashFile(update.Path).Equals(update.Release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException();

        using Process parent = Process.GetCurrentProcess();
        var start = new ProcessStartInfo(update.Path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // The order must match what ApplyAsync reads: target, parent id, UTC start ticks, hash of
        // the current executable, expected hash of the new one.
        foreach (string argument in new[] { "--apply-update", target, parent.Id.ToString(),
                 parent.StartTime.ToUniversalTime().Ticks.ToString(), HashFile(target),
                 update.Release.Sha256 })
            start.ArgumentList.Add(argument);
        using Process helper = Process.Start(start) ?? throw new InvalidOperationException();
        // This is the helper's own directory, which is where ApplyAsync writes the file.
        string ready = Path.Combine(Path.GetDirectoryName(update.Path)!, "ready");
        // 300 polls of 100 ms give the helper about 30 seconds; if the helper exits first, that
        // counts as failure.
        for (int attempt = 0; attempt < 300; attempt++)
        {
            if (File.Exists(ready)) return;
            if (helper.HasExited) throw new InvalidOperationException();
            await Task.Delay(100);
        }
        // The helper may already have exited, so a failure to kill it is ignored.
        try { helper.Kill(); } catch { }
        throw new TimeoutException();
    }

    internal static bool IsHelperRequest(string[] args) => args.Length != 0 && args[0] == "--apply-update";

    internal static async Task<int> ApplyAsync(string[] args)
    {
        // Malformed arguments end with exit code 1 before any file is touched.
        if (args.Length != 6 || !int.TryParse(args[2], out int parentId) || !long.TryParse(args[3], out long startedAt))
            return 1;
        var plan = new UpdateInstallPlan(args[1], parentId, startedAt, args[4], args[5]);
        // These flags tell the catch block what to undo: it restores only if the target was
        // replaced, and restarts only once the parent is gone.
        string? backup = null;
        bool parentExited = false;
        bool installed = false;
        try
        {
            string source = Environment.ProcessPath ?? throw new InvalidOperationException();
            ValidatePaths(source, plan.Target, AppUpdater.UpdateRoot);
            ValidateProductIdentity(FileVersionInfo.GetVersionInfo(plan.Target).ProductName,
                FileVersionInfo.GetVersionInfo(source).ProductName);
            // The download must still hash to the expected new value, and the target must still
            // hold the bytes the parent reported.
            if (plan.OldHash.Length != 64 || plan.NewHash.Length != 64
                || !HashFile(source).Equals(plan.NewHash, StringComparison.OrdinalIgnoreCase)
                || !HashFile(plan.Target).Equals(plan.OldHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            using Process parent = Process.GetProcessById(plan.ParentId);
            // If the main module cannot be read, the empty path fails the comparison.
            ValidateParent(plan, parent.MainModule?.FileName ?? "", parent.StartTime.ToUniversalTime().Ticks);
            // Written only after every check passes; this releases LaunchAsync in the parent.
            await File.WriteAllTextAsync(Path.Combine(Path.GetDirectoryName(source)!, "ready"), "ready");
            // After 60 seconds the wait throws into the catch block while parentExited is still
            // false, so nothing is restarted.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await parent.WaitForExitAsync(deadline.Token);
            parentExited = true;
            if (!HashFile(plan.Target).Equals(plan.OldHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            string stage = Path.GetDirectoryName(source)!;
            // FileShare.None makes this fail while another holder has the lock open; the hash is
            // checked again under the lock before anything is written.
            using var installLock = new FileStream(Path.Combine(AppUpdater.UpdateRoot, "install.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if (!HashFile(plan.Target).Equals(plan.OldHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            backup = Path.Combine(stage, "previous.exe");
            // With overwrite false, a previous.exe left in the stage folder makes the copy throw
            // and aborts the install.
            File.Copy(plan.Target, backup, overwrite: false);
            // The temporary name sits beside the target, so the move stays within one folder, and
            // the GUID keeps it unique.
            string temporary = plan.Target + ".update-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(source, temporary, overwrite: false);
                // A target still in use gets 41 tries 250 ms apart, about 10 seconds; the
                // IOException from the last try propagates.
                for (int attempt = 0; ; attempt++)
                {
                    try { File.Move(temporary, plan.Target, overwrite: true); installed = true; break; }
                    catch (IOException) when (attempt < 40) { await Task.Delay(250); }
                }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // Passing the stage makes this wait for the new process to confirm startup; if it does
            // not, the catch block rolls back.
            await StartApplicationAsync(plan.Target, failed: false, stage);
            return 0;
        }
        catch
        {
            try
            {
                // The restore happens only when the backup still holds the old bytes and the
                // target the new ones.
                if (installed && backup != null
                    && HashFile(backup).Equals(plan.OldHash, StringComparison.OrdinalIgnoreCase)
                    && HashFile(plan.Target).Equals(plan.NewHash, StringComparison.OrdinalIgnoreCase))
                    File.Copy(backup, plan.Target, overwrite: true);
                // No stage is passed here, so this restart does not wait for a confirmation.
                if (parentExited) await StartApplicationAsync(plan.Target, failed: true);
            }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// Without a stage it returns as soon as the process starts. With one it passes a unique
    /// started- path and polls up to 450 times at 100 ms, about 45 seconds. The process must still
    /// be alive one second after the file appears.
    /// </summary>
    static async Task StartApplicationAsync(string target, bool failed, string? stage = null)
    {
        var start = new ProcessStartInfo(target)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(target)!
        };
        if (failed) start.ArgumentList.Add("--update-failed");
        string? ready = null;
        if (stage != null)
        {
            ready = Path.Combine(stage, "started-" + Guid.NewGuid().ToString("N"));
            start.ArgumentList.Add("--update-ready");
            start.ArgumentList.Add(ready);
        }
        using Process restarted = Process.Start(start) ?? throw new InvalidOperationException();
        if (ready == null) return;
        for (int attempt = 0; attempt < 450; attempt++)
        {
            if (restarted.HasExited) throw new InvalidOperationException();
            if (File.Exists(ready))
            {
                // The new process must still be running one second after it wrote the file.
                await Task.Delay(1000);
                if (restarted.HasExited) throw new InvalidOperationException();
                return;
            }
            await Task.Delay(100);
        }
        // The stuck process is killed and awaited before the timeout is thrown, so the rollback
        // does not race a running copy.
        try { restarted.Kill(); await restarted.WaitForExitAsync(); } catch { }
        throw new TimeoutException();
    }

    /// <summary>
    /// Checks the started- path that the helper passed before the returned action writes it.
    /// </summary>
    internal static Action StartupSignal(string[] args)
    {
        // Any other argument shape, including a --update-failed launch, gets a no-op signal.
        if (args.Length != 2 || args[0] != "--update-ready" || !Path.IsPathFullyQualified(args[1])) return () => { };
        string path = Path.GetFullPath(args[1]);
        string root = Path.GetFullPath(AppUpdater.UpdateRoot).TrimEnd(Path.DirectorySeparatorChar)
                      + Path.DirectorySeparatorChar;
        // Only a path under the update root whose file name starts with "started-" is signalled.
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(path).StartsWith("started-", StringComparison.Ordinal))
            return () => { };
        return () =>
        {
            // Write failures are swallowed so startup continues; the waiting helper then times out
            // and rolls back.
            try { File.WriteAllText(path, Environment.ProcessId.ToString()); } catch { }
        };
    }
}

/*
 * Tests UpdateInstaller's guards: ValidatePaths, ValidateParent and ValidateProductIdentity throw
 * InvalidDataException for every unsafe input and pass a valid one; StartupSignal writes only a
 * fully qualified "started-" file under the update root; ApplyAsync exits with 1 on malformed
 * arguments.
 */
using System.IO;

namespace Jalvavel.Subtitle.Tests;

public class UpdateInstallerTests
{
    /// <summary>
    /// These paths are only strings handed to the validators; Source lies in a stage folder under
    /// Root, and Target is an .exe outside Root.
    /// </summary>
    private static readonly string Temp = Path.Combine(Path.GetTempPath(), "jalvavel-tests");
    private static readonly string Root = Path.Combine(Temp, "updates");
    private static readonly string Source = Path.Combine(Root, "stage", "new.exe");
    private static readonly string Target = Path.Combine(Temp, "app", "Jalvavel.Subtitle.exe");

    [Fact]
    public void ValidatePathsRefusesUnsafePairs()
    {
        // Root is accepted both with and without a trailing separator.
        UpdateInstaller.ValidatePaths(Source, Target, Root);
        UpdateInstaller.ValidatePaths(Source, Target, Root + Path.DirectorySeparatorChar);
        // The pairs are refused in this order: relative source, relative target, non-.exe source,
        // non-.exe target, source outside Root, source leaving Root through "..", source in a
        // sibling folder whose name merely starts with Root's, and a target that is the source in
        // upper case.
        foreach (var (source, target) in new[] {
            (Path.Combine("stage", "new.exe"), Target),
            (Source, "Jalvavel.Subtitle.exe"),
            (Path.ChangeExtension(Source, ".dll"), Target),
            (Source, Path.ChangeExtension(Target, ".dll")),
            (Path.Combine(Temp, "other", "new.exe"), Target),
            (Path.Combine(Root, "..", "new.exe"), Target),
            (Path.Combine(Root + "-longer", "new.exe"), Target),
            (Source, Source.ToUpperInvariant()) })
            Assert.Throws<InvalidDataException>(() => UpdateInstaller.ValidatePaths(source, target, Root));
    }

    [Fact]
    public void ValidateParentRequiresTheSameProcessAndExecutable()
    {
        // The plan's 1000 must equal the value given to ValidateParent, so 1001 fails; a different
        // executable path fails too, and so does a ParentId of 0 when everything else matches.
        var plan = new UpdateInstallPlan(Target, 42, 1000, "", "");
        UpdateInstaller.ValidateParent(plan, Target, 1000);
        Assert.Throws<InvalidDataException>(() => UpdateInstaller.ValidateParent(plan, Target, 1001));
        Assert.Throws<InvalidDataException>(() => UpdateInstaller.ValidateParent(plan, Path.Combine(Temp, "other.exe"), 1000));
        Assert.Throws<InvalidDataException>(() => UpdateInstaller.ValidateParent(plan with { ParentId = 0 }, Target, 1000));
    }

    [Fact]
    public void ValidateProductIdentityRequiresBothProductNames()
    {
        UpdateInstaller.ValidateProductIdentity("Jalvavel.Subtitle", "Jalvavel.Subtitle");
        Assert.Throws<InvalidDataException>(() => UpdateInstaller.ValidateProductIdentity("Other", "Jalvavel.Subtitle"));
        // A null second name must raise InvalidDataException too, not some other exception.
        Assert.Throws<InvalidDataException>(() => UpdateInstaller.ValidateProductIdentity("Jalvavel.Subtitle", null!));
    }

    [Fact]
    public void StartupSignalWritesOnlyAStartedFileUnderTheUpdateRoot()
    {
        // A fresh folder name for each run keeps this test from meeting files left by another run.
        string unique = "tests-" + Guid.NewGuid().ToString("N");
        string folder = Path.Combine(AppUpdater.UpdateRoot, unique);
        string started = Path.Combine(folder, "started-1");
        // Three started- paths that must never be created: one reached by climbing out of the
        // update root, one elsewhere in temp, and one given as a relative name.
        string escaped = Path.Combine(AppUpdater.UpdateRoot, "..", "started-" + unique);
        string outside = Path.Combine(Path.GetTempPath(), "started-" + unique);
        string relative = "started-" + unique;
        Directory.CreateDirectory(folder);
        try
        {
            // StartupSignal returns an action, which is run at once, and each case must write
            // nothing: a ready- name, the three paths outside the root, an extra argument, and the
            // --update-failed flag.
            foreach (string[] args in new[] {
                new[] { "--update-ready", Path.Combine(folder, "ready-1") },
                new[] { "--update-ready", escaped },
                new[] { "--update-ready", outside },
                new[] { "--update-ready", relative },
                new[] { "--update-ready", started, "extra" },
                new[] { "--update-failed", started } })
                UpdateInstaller.StartupSignal(args)();
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
            Assert.False(File.Exists(escaped) || File.Exists(outside) || File.Exists(relative));
            UpdateInstaller.StartupSignal(["--update-ready", started])();
            // The one valid call writes the current process id as the file's text.
            Assert.Equal(Environment.ProcessId.ToString(), File.ReadAllText(started));
        }
        finally
        {
            Directory.Delete(folder, true);
            // File.Delete ignores missing files, so these deletions only clean up after a failed
            // assertion.
            foreach (string path in new[] { escaped, outside, relative }) File.Delete(path);
        }
    }

    [Fact]
    public async Task ApplyAsyncReturnsOneForMalformedArguments()
    {
        // Exit code 1 is expected for a lone flag, and for non-numeric text in either of the two
        // numeric positions.
        Assert.Equal(1, await UpdateInstaller.ApplyAsync(["--apply-update"]));
        Assert.Equal(1, await UpdateInstaller.ApplyAsync(["--apply-update", Target, "pid", "1000", "a", "b"]));
        Assert.Equal(1, await UpdateInstaller.ApplyAsync(["--apply-update", Target, "42", "ticks", "a", "b"]));
    }
}

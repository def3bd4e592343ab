/*
 * Runs the watchdog executable under mono against a `sleep` process whose id it is given, and
 * checks what the watchdog does with the exit code stored under the add-in's registry key in the
 * current user's hive. A third test drives WatchdogHelper in this process and checks which
 * callback StartWatchdog calls and what code it leaves stored. All tests write the same registry
 * key, so they share the "Registry" collection, which xUnit runs one test at a time, and each test
 * ends by setting the code back to the normal one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using LearningTools;
using LearningTools.Watchdog;
using Microsoft.Win32;
using Xunit;

[Collection("Registry")]
public class WatchdogTests
{
    /// <summary>
    /// The add-in's key, under which the "ExitCode" value is stored.
    /// </summary>
    const string AddinKey = @"SOFTWARE\Microsoft\Office\OneNote\Addins\LearningTools.OneNoteLearningTools";
    const string Clsid = "{D7FAC39E-7FF1-49AA-98CF-A1DDD316337E}";
    /// <summary>
    /// Bin is the folder of the assembly holding WatchdogHelper; the watchdog and the executables
    /// the tests register are looked up there.
    /// </summary>
    static readonly string Bin = Path.GetDirectoryName(typeof(WatchdogHelper).Assembly.Location);
    static readonly string WatchdogExe = Path.Combine(Bin, "LearningTools.WatchDog.exe");

    // A last exit code left by an earlier run, written as the add-in's registry key holds it.
    internal static void SetLastExitCode(int code) => SetValue(Registry.CurrentUser, AddinKey, "ExitCode", code);

    // Mono writes a registry key to its file later unless it is flushed: the watchdog reads the file.
    static void SetValue(RegistryKey root, string name, string valueName, object value)
    {
        var key = root.CreateSubKey(name);
        key.SetValue(valueName, value);
        key.Flush();
    }

    // Where OneNote is installed, as its setup registers it: App Paths and the COM server of OneNote.Application.
    static void RegisterOneNote()
    {
        SetValue(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\App Paths\OneNote.exe", "Path", Bin + "/");
        SetValue(Registry.ClassesRoot, @"OneNote.Application\CurVer", "", "OneNote.Application.15");
        SetValue(Registry.ClassesRoot, @"OneNote.Application.15\CLSID", "", Clsid);
        // The COM server registered for the class id is the executable in Bin.
        SetValue(Registry.ClassesRoot, @"CLSID\" + Clsid + @"\LocalServer32", "", Path.Combine(Bin, "ONENOTE.EXE"));
    }

    /// <summary>
    /// UseShellExecute is false, so the file is started directly with the given arguments.
    /// </summary>
    static Process Run(string file, string args = "") => Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });

    /// <summary>
    /// The ids of all running processes with that name.
    /// </summary>
    static int[] OneNotes() => Process.GetProcessesByName("OneNote").Select(p => p.Id).ToArray();

    static string Xdotool(string args)
    {
        // Standard output is read to its end before WaitForExit, so a full pipe cannot block the
        // child, and it is trimmed of its trailing newline.
        var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    [Fact]
    public void WatchdogAsksAndRestartsOneNoteAfterTheAddinFails()
    {
        RegisterOneNote();
        // The code is in place before the watchdog starts, so it finds OsDied when the host dies.
        SetLastExitCode(LearningToolsExit.OsDied);
        var oneNote = Process.Start(Path.Combine(Bin, "OneNote"));
        // A sleeping process plays the host; the watchdog watches its id.
        var host = Run("sleep", "60");
        // The executable path is quoted in case Bin holds spaces.
        var watchdog = Run("mono", $"\"{WatchdogExe}\" {host.Id}");
        try
        {
            // The watchdog gets a second to start watching before the host is killed.
            Thread.Sleep(1000);
            host.Kill();
            string window = "";
            // Polls every 500 ms for up to 30 s for the error window, found by its title.
            for (var i = 0; i < 60 && window == ""; i++)
            {
                Thread.Sleep(500);
                window = Xdotool("search --name \"Learning Tools for OneNote Error\"");
            }
            Assert.NotEqual("", window);
            // The search may list several windows, one per line; the first gets Return, which
            // answers the dialog.
            Xdotool("key --window " + window.Split('\n')[0] + " Return");
            Assert.True(watchdog.WaitForExit(10000));
            Thread.Sleep(500);
            // After the answer the first process has ended, exactly one new one runs, and the code
            // on disk is RestartOnenote.
            Assert.True(oneNote.HasExited);
            Assert.Single(OneNotes());
            Assert.Equal(LearningToolsExit.RestartOnenote, LastExitCodeOnDisk());
        }
        finally
        {
            // Runs even after a failed assertion, so no such process stays running and later tests
            // start from the normal code.
            foreach (var id in OneNotes()) Process.GetProcessById(id).Kill();
            SetLastExitCode(Constants.NormalExitCode);
        }
    }

    [Fact]
    public void WatchdogEndsAtOnceWithoutAProcessId()
    {
        // No argument, a word and zero: the watchdog must end within 10 s for each.
        foreach (var args in new[] { "", "word", "0" })
        {
            var watchdog = Run("mono", $"\"{WatchdogExe}\" {args}");
            Assert.True(watchdog.WaitForExit(10000));
        }
    }

    [Fact]
    public void StartWatchdogFollowsTheLastExitCode()
    {
        int disabled = 0, recovered = 0;
        // With DisableWatchdog stored, StartWatchdog calls only the first callback, and the stored
        // code is still DisableWatchdog after SetExitCode(NormalExitCode).
        SetLastExitCode(LearningToolsExit.DisableWatchdog);
        WatchdogHelper.StartWatchdog(() => disabled++, () => recovered++);
        WatchdogHelper.SetExitCode(Constants.NormalExitCode);
        Assert.Equal((1, 0), (disabled, recovered));
        Assert.Equal(LearningToolsExit.DisableWatchdog, WatchdogHelper.GetLastExitCode(0));

        // With RestartOnenote stored, only the second callback is called and the stored code
        // becomes OsDied, with a watchdog started for this process.
        SetLastExitCode(LearningToolsExit.RestartOnenote);
        WatchdogHelper.StartWatchdog(() => disabled++, () => recovered++);
        Assert.Equal((1, 1), (disabled, recovered));
        Assert.Equal(LearningToolsExit.OsDied, WatchdogHelper.GetLastExitCode(0));
        var self = Process.GetCurrentProcess().Id.ToString();
        Process watchdog = null;
        // Polls every 250 ms for up to 5 s; /proc cmdline separates arguments with NUL bytes, so
        // the match is the executable name followed by this process's id.
        for (var i = 0; i < 20 && watchdog == null; i++, Thread.Sleep(250))
        {
            watchdog = Process.GetProcesses().FirstOrDefault(p => CommandLine(p.Id).Contains("LearningTools.WatchDog.exe\0" + self));
        }
        Assert.NotNull(watchdog);
        // The watchdog is killed so it does not keep watching after the test.
        watchdog.Kill();
        watchdog.WaitForExit();

        WatchdogHelper.SetExitCode(Constants.NormalExitCode);
        // Once a code is stored, GetLastExitCode returns it and not its argument: 7 is passed,
        // NormalExitCode comes back.
        Assert.Equal(Constants.NormalExitCode, WatchdogHelper.GetLastExitCode(7));
    }

    // Mono keeps registry keys in memory: what another process wrote is read from Mono's registry file.
    internal static int LastExitCodeOnDisk()
    {
        // The file is the key's path, lowercased and with forward slashes, under
        // .mono/registry/CurrentUser in the home folder.
        var values = XDocument.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            ".mono/registry/CurrentUser", AddinKey.ToLowerInvariant().Replace('\\', '/'), "values.xml"));
        return int.Parse(values.Root.Elements().Single(v => (string)v.Attribute("name") == "ExitCode").Value);
    }

    internal static string CommandLine(int pid)
    {
        // A process that has ended or cannot be read gives "", so the search moves on.
        try { return File.ReadAllText($"/proc/{pid}/cmdline"); } catch { return ""; }
    }
}

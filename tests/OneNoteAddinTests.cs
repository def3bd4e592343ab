/*
 * Reads page titles, subtitles and text from an example notebook folder through an Application
 * object, steps the provider between the pages of a section, and passes the page text to a
 * PageReader built from sentence, constituency-tree and syllable services. The last test starts
 * the example host executable under mono. It finds the watchdog process by its command line and
 * checks the last exit code on disk while the host runs and after it is told to quit. The
 * "Registry" collection makes xUnit run these tests one after another with the other tests in that
 * collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LearningTools;
using LearningTools.ContentHosts;
using LearningTools.Nlp;
using LearningTools.Nlp.GrammarService;
using LearningTools.Reader;
using LearningTools.Watchdog;
using Microsoft.Office.Interop.OneNote;
using Syllabify;
using Xunit;

[Collection("Registry")]
public class OneNoteAddinTests
{
    /// <summary>
    /// Three directories above the test assembly's folder; the example host's build output and its
    /// notebook data are both found relative to this root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(OneNoteAddinTests).Assembly.Location), "..", "..", ".."));
    static readonly string Example = Path.Combine(Root, "examples", "OneNoteHost", "bin", "Debug");
    static readonly string Notebook = Path.Combine(Root, "examples", "OneNoteHost", "Notebook");

    /// <summary>
    /// Each call makes a new provider bound to the given Application, so a test that later checks
    /// the Application's current window keeps its own reference to it.
    /// </summary>
    static OneNoteContentProvider Provider(Application oneNote) => new OneNoteContentProvider(new LoggingHelper()) { OneNoteApplication = oneNote };

    /// <summary>
    /// Page(2) gives "{P2}{1}{E1}", a page id of the notebook fixture; assigning such an id to
    /// CurrentPage selects that page.
    /// </summary>
    static string Page(int n) => "{P" + n + "}{1}{E1}";

    [Fact]
    public void ReadsTitleSubtitleAndTextOfPages()
    {
        // Before CurrentPage is set, the provider reports the page the Application starts on.
        var provider = Provider(new Application(Notebook));

        Assert.Equal("The Rainy Day", provider.PageTitle);
        Assert.Equal("School > Spring term > Reading", provider.PageSubtitle);
        Assert.Equal("The children stayed inside because it rained.\nThey read a good book.\n", provider.PageText);
        provider.CurrentPage = Page(2);
        // List items keep their bullet or number prefix, and each item ends with "\n".
        Assert.Equal("• a pencil\n• a book\n1.Pack the bag.\n2.Walk to school.\n", provider.PageText);
        provider.CurrentPage = Page(3);
        Assert.Equal("Our class timetable for the spring …", provider.PageTitle);
        // Table cells come out one per line, row by row.
        Assert.Equal("Monday\nMusic\nTuesday\nReading\n", provider.PageText);
        provider.CurrentPage = Page(4);
        Assert.Equal("The dog slept in the garden.\n", provider.PageText);
        provider.CurrentPage = Page(5);
        Assert.Equal("Untitled page", provider.PageTitle);

        // a page with no title element at all has the default name too
        string notebook = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(notebook);
        // Copies every notebook file but drops each line that contains "one:Title", so no page in
        // the copy has a title element.
        foreach (var file in Directory.GetFiles(Notebook))
            File.WriteAllLines(Path.Combine(notebook, Path.GetFileName(file)), File.ReadAllLines(file).Where(l => !l.Contains("one:Title")));
        provider = Provider(new Application(notebook));
        provider.CurrentPage = Page(5);
        Assert.Equal("Untitled page", provider.PageTitle);
        Directory.Delete(notebook, true);
    }

    [Fact]
    public void MovesBetweenPagesOfTheSectionAndBackToOneNote()
    {
        var oneNote = new Application(Notebook);
        var provider = Provider(oneNote);

        Assert.False(provider.HasPreviousPage);
        Assert.Throws<InvalidOperationException>(() => provider.GoToPreviousPage());
        // Steps forward until HasNextPage is false; the section's last page is page 5.
        while (provider.HasNextPage)
        {
            provider.GoToNextPage();
        }
        Assert.Equal(Page(5), provider.CurrentPage);
        Assert.Throws<InvalidOperationException>(() => provider.GoToNextPage());
        // One step back from page 5 lands on page 4, which has pages on both sides.
        provider.GoToPreviousPage();
        Assert.True(provider.HasNextPage && provider.HasPreviousPage);

        // Sets the Application's current window to the provider's page, here page 4.
        provider.NavigateHostToCurrentPage();
        Assert.Equal(Page(4), oneNote.Windows.CurrentWindow.CurrentPageId);
        // An id that is not in the notebook leaves the window on page 4 and throws nothing.
        provider.CurrentPage = "{P9}{1}{E1}";
        provider.NavigateHostToCurrentPage();
        Assert.Equal(Page(4), oneNote.Windows.CurrentWindow.CurrentPageId);
    }

    [Fact]
    public void PreparesPageTextWithSyllablesPartsOfSpeechAndClauses()
    {
        var models = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // The models are unpacked from the example's build output into a temp folder; both
        // services and the syllabifier then read from that folder.
        ModelDecompressor.DecompressAllFiles(Example, models);
        var sentences = new DorrovikSplatSentenceService();
        var clauses = new DorrovikSplatConstituencyTreeService();
        sentences.Initialize(Languages.EnglishUnitedStates, models);
        clauses.Initialize(Languages.EnglishUnitedStates, models);
        var reader = new PageReader(Languages.EnglishUnitedStates, sentences, clauses, new Syllabifier(Path.Combine(models, "en", "Syllabifier")));

        // Syllables are joined by "∙", a part of speech follows "/", and a clause sits in "‹ ›".
        var text = reader.PrepareAsync(Provider(new Application(Notebook)).PageText).Result;

        Assert.Equal("The chil∙dren/Noun stayed/Verb in∙side ‹be∙cause/Preposition it rained/Verb›.\nThey read/Verb a good/Adjective book/Noun.\n", text);
        Directory.Delete(models, true);
    }

    [Fact]
    public void ExampleHostStartsTheWatchdogAndShutsDownCleanly()
    {
        // Seeds the exit code on disk, so the later reads show what the running and exiting host
        // write over it.
        WatchdogTests.SetLastExitCode(LearningToolsExit.RestartOnenote);
        var log = Path.Combine(Example, "telemetry-events.log");
        File.Delete(log);
        var host = Process.Start(new ProcessStartInfo("mono", "OneNoteHost.exe") { WorkingDirectory = Example, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        Process watchdog = null;
        // Polls up to 40 times, 250 ms apart, for a process whose command line holds the watchdog
        // executable, a NUL separator and then the host's process id.
        for (var i = 0; i < 40 && watchdog == null; i++, Thread.Sleep(250))
        {
            watchdog = Process.GetProcesses().FirstOrDefault(p => WatchdogTests.CommandLine(p.Id).Contains("LearningTools.WatchDog.exe\0" + host.Id));
        }
        Assert.NotNull(watchdog);
        Assert.Equal("Clicking Immersive Reader", host.StandardOutput.ReadLine());
        Thread.Sleep(3000);
        // While the host runs, the exit code on disk reads OsDied; after a normal exit it reads
        // NormalExitCode.
        Assert.Equal(LearningToolsExit.OsDied, WatchdogTests.LastExitCodeOnDisk());

        // An empty input line makes the host shut down, and the test allows it 30 seconds.
        host.StandardInput.WriteLine();
        Assert.True(host.WaitForExit(30000));
        Assert.Equal(Constants.NormalExitCode, WatchdogTests.LastExitCodeOnDisk());
        Assert.Contains("Tag=WatchdogRecovery", File.ReadAllText(log));
        // The watchdog gets up to ten more seconds to exit after the host.
        for (var i = 0; i < 40 && !watchdog.HasExited; i++) Thread.Sleep(250);
        Assert.True(watchdog.HasExited);
    }
}

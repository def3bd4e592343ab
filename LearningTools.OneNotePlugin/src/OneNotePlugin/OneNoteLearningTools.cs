/*
 * Works as the OneNote COM add-in. OnConnection stores the application, starts telemetry and the
 * watchdog, and launches a background task that decompresses the grammar models, initializes the
 * sentence and constituency services and builds the Syllabifier. The ribbon button calls
 * OpenReader, which runs a ReaderForm on its own STA thread once that task has finished. _reader
 * is shared between that thread and OnBeginShutdown, which closes an open reader. OnDisconnection
 * records a normal exit and flushes telemetry.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Extensibility;
using LearningTools.ContentHosts;
using LearningTools.Nlp;
using LearningTools.Nlp.GrammarService;
using LearningTools.Reader;
using LearningTools.Telemetry;
using LearningTools.Watchdog;
using Microsoft.Office.Core;
using Syllabify;
using Telemetry;
using OneNoteApplication = Microsoft.Office.Interop.OneNote.Application;

namespace LearningTools
{
    /// <summary>
    /// The add-in OneNote loads: it starts the watchdog, telemetry and the grammar services, and its ribbon
    /// button opens the current page in the reader
    /// </summary>
    [ComVisible(true)]
    [Guid("5C2E1A53-9E1B-4A8E-8F3D-2B6C1D7E4A90")]
    [ProgId("LearningTools.OneNoteLearningTools")]
    public class OneNoteLearningTools : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Passed to ITelemetry.Initialize in OnConnection.
        /// </summary>
        private const string TelemetryTenantToken = "LearningToolsForOneNote";

        /// <summary>
        /// The button's onAction names OpenReader, so Office calls the public method of that name.
        /// Renaming either one breaks the button.
        /// </summary>
        private const string Ribbon =
            "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\"><ribbon><tabs>" +
            "<tab id=\"LearningTools\" label=\"Learning Tools\"><group id=\"Reading\" label=\"Reading\">" +
            "<button id=\"ImmersiveReader\" label=\"Immersive Reader\" size=\"large\" onAction=\"OpenReader\" />" +
            "</group></tab></tabs></ribbon></customUI>";

        /// <summary>
        /// The services are initialized for this language and PageReader is built with it, so all
        /// of them work in the same language.
        /// </summary>
        private static readonly Language ReadingLanguage = Languages.EnglishUnitedStates;

        private readonly LoggingHelper _loggingHelper = new LoggingHelper();
        /// <summary>
        /// These services are created here but initialized only inside the background task. They
        /// must not be used before _grammarReady completes.
        /// </summary>
        private readonly DorrovikSplatSentenceService _sentenceService = new DorrovikSplatSentenceService();
        private readonly DorrovikSplatConstituencyTreeService _constituencyTreeService = new DorrovikSplatConstituencyTreeService();
        private OneNoteApplication _oneNote;
        private ITelemetry _telemetry;
        /// <summary>
        /// Completes after the models are decompressed and both services are initialized. If any
        /// step throws, waiting on its Result raises an AggregateException.
        /// </summary>
        private Task<Syllabifier> _grammarReady;
        /// <summary>
        /// Written by the reader thread and read by OnBeginShutdown on OneNote's thread.
        /// </summary>
        private ReaderForm _reader;

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            _oneNote = (OneNoteApplication)Application;
            _telemetry = ((ITelemetryFactory)new TelemetryFactory()).CreateInstance(nameof(OneNoteLearningTools));
            _telemetry.Initialize(TelemetryTenantToken);
            _telemetry.Enabled = true;
            // The watchdog callbacks send telemetry events, so _telemetry has to be set up before
            // the watchdog starts.
            WatchdogHelper.StartWatchdog(() => SendEvent(EventTag.WatchdogDisabled), () => SendEvent(EventTag.WatchdogRecovery));
            // Task.Run lets OnConnection return without waiting for decompression and
            // initialization.
            _grammarReady = Task.Run(() =>
            {
                ModelDecompressor.DecompressAllFiles(Constants.LearningToolsInstallationPath, Constants.TempGrammarFilesPath);
                _sentenceService.Initialize(ReadingLanguage, Constants.TempGrammarFilesPath);
                _constituencyTreeService.Initialize(ReadingLanguage, Constants.TempGrammarFilesPath);
                // The syllabifier data is read from the folder the models were decompressed into
                // in the first step, so it must come last.
                return new Syllabifier(Path.Combine(Constants.TempGrammarFilesPath, "en", "Syllabifier"));
            });
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            WatchdogHelper.SetExitCode(Constants.NormalExitCode);
            // Sends any events still queued before the add-in is unloaded.
            _telemetry.ForceFlushEvents();
            _oneNote = null;
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
            // Copied to a local because the reader thread can set _reader to null between the
            // check and the call.
            var reader = _reader;
            // Invoke needs the form's window handle; calling it on a form without one throws.
            if (reader != null && reader.IsHandleCreated)
            {
                // Close runs on the form's own thread. Application.Run then returns there, and
                // that thread disposes the content provider.
                reader.Invoke(new Action(reader.Close));
            }
        }

        public string GetCustomUI(string RibbonID)
        {
            return Ribbon;
        }

        /// <summary>
        /// The ribbon button: opens the current page in the reader, on a thread of its own
        /// </summary>
        public void OpenReader(object control)
        {
            // A new content provider is created for each click. The reader thread disposes it on
            // both of its exit paths.
            var content = new OneNoteContentProvider(_loggingHelper) { OneNoteApplication = _oneNote };
            var thread = new Thread(() =>
            {
                PageReader pageReader;
                try
                {
                    // Blocks only this new thread until the grammar task finishes. A failed task
                    // throws the AggregateException caught below, and no reader opens.
                    pageReader = new PageReader(ReadingLanguage, _sentenceService, _constituencyTreeService, _grammarReady.Result);
                }
                catch (AggregateException ex)
                {
                    _loggingHelper.LogException(ex);
                    content.Dispose();
                    return;
                }
                _reader = new ReaderForm(content, pageReader);
                // Runs the form's message loop on this thread and returns when the form closes.
                System.Windows.Forms.Application.Run(_reader);
                _reader = null;
                content.Dispose();
            });
            // Marked as a background thread so it does not keep the process alive.
            thread.IsBackground = true;
            // WinForms forms require an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private void SendEvent(EventTag tag)
        {
            _telemetry.SendEvent(_telemetry.CreateNewEvent(tag));
        }
    }
}

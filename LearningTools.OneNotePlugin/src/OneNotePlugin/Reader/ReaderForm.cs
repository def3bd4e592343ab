/*
 * Shows one page of an IContentProvider in a window with a read-only text box, a subtitle label
 * and three buttons. Previous and Next move the provider, then call ShowPage to redraw. ShowPage
 * copies the title, subtitle and button states from the provider, then fills the text box with the
 * result of PageReader.PrepareAsync. Back to OneNote only moves the host, so the form stays on its
 * page.
 */
using System.Windows.Forms;
using LearningTools.ContentHosts;

namespace LearningTools.Reader
{
    /// <summary>
    /// The reader: the current page prepared for reading, the pages beside it, and the way back to the host
    /// </summary>
    internal class ReaderForm : Form
    {
        private readonly IContentProvider _content;
        private readonly PageReader _reader;
        private readonly Label _subtitle = new Label { Dock = DockStyle.Top, AutoSize = true };
        private readonly TextBox _text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly Button _previous = new Button { Text = "Previous" };
        private readonly Button _next = new Button { Text = "Next" };
        private readonly Button _backToHost = new Button { Text = "Back to OneNote", AutoSize = true };

        public ReaderForm(IContentProvider content, PageReader reader)
        {
            _content = content;
            _reader = reader;
            Width = 800;
            Height = 600;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { _previous, _next, _backToHost });
            // WinForms docks controls in reverse order of addition, so the Fill text box is added
            // first and takes whatever space the top label and bottom buttons leave.
            Controls.Add(_text);
            Controls.Add(_subtitle);
            Controls.Add(buttons);
            _previous.Click += (s, e) => { _content.GoToPreviousPage(); ShowPage(); };
            _next.Click += (s, e) => { _content.GoToNextPage(); ShowPage(); };
            _backToHost.Click += (s, e) => _content.NavigateHostToCurrentPage();
            ShowPage();
        }

        private async void ShowPage()
        {
            Text = _content.PageTitle;
            _subtitle.Text = _content.PageSubtitle;
            _previous.Enabled = _content.HasPreviousPage;
            _next.Enabled = _content.HasNextPage;
            // The text box is cleared first so the previous page's text is not shown under the new
            // title while preparation runs.
            _text.Text = string.Empty;
            // This await resumes on the UI thread, so setting Text is allowed. The multiline
            // TextBox breaks lines only at "\r\n".
            _text.Text = (await _reader.PrepareAsync(_content.PageText)).Replace("\n", "\r\n");
        }
    }
}

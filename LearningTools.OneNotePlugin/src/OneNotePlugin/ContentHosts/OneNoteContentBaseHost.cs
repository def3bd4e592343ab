using System;
using System.Xml.Linq;
using Microsoft.Office.Interop.OneNote;

namespace LearningTools.ContentHosts
{
    /// <summary>
    /// OneNote as the host of the content: the application and the page the reader is on
    /// </summary>
    internal abstract class OneNoteContentBaseHost : IDisposable
    {
        private string _currentPage;

        public Application OneNoteApplication { get; set; }

        /// <summary>
        /// The page shown in the reader, at first the page OneNote shows
        /// </summary>
        public string CurrentPage
        {
            // OneNote's page ID is read once and cached, so later navigation in OneNote is not
            // seen. Setting null makes the next read fetch it again.
            get { return _currentPage ?? (_currentPage = OneNoteApplication.Windows.CurrentWindow.CurrentPageId); }
            set { _currentPage = value; }
        }

        protected XDocument GetCurrentDocument()
        {
            string pageXml;
            OneNoteApplication.GetPageContent(CurrentPage, out pageXml);
            return XDocument.Parse(pageXml);
        }

        public void Dispose()
        {
            // After this, reading an uncached CurrentPage throws NullReferenceException.
            OneNoteApplication = null;
        }
    }
}

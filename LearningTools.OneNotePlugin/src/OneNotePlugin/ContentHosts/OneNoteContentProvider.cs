/*
 * Turns the page open in the host's current window into text for reading and moves between pages
 * of the current section. Every member reads OneNote's hierarchy and page XML fresh through the
 * base host's application object, except the subtitle, which is built once and cached. The title,
 * subtitle and body text come from the page XML, while navigation only swaps the CurrentPage ID
 * among the section's Page elements. Body text is gathered by walking outlines recursively down
 * through OE, list and table nodes, then adding image OCR text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LearningTools;
using LearningTools.ContentHosts;
using LearningTools.Properties;
using LearningTools.TextModel;

namespace LearningTools.ContentHosts
{
    internal class OneNoteContentProvider : OneNoteContentBaseHost, IContentProvider, IDisposable
    {
        #region IContentProvider methods

        readonly LoggingHelper _loggingHelper;

        public OneNoteContentProvider(LoggingHelper loggingHelper)
        {
            _loggingHelper = loggingHelper;
        }

        public string PageTitle
        {
            get
            {
                // Returns null when the current document has no Page element.
                var element = GetCurrentPageContent();
                var titleElement = element.Descendants().FirstOrDefault(d => d.Name.LocalName == "Title");
                if (titleElement == null)
                {
                    return Resources.DefaultPageName;
                }
                // Newlines become spaces before sanitizing, so a multi-line title still reads as
                // one line.
                string pageTitle = titleElement.Value.Replace("\n", " ");

                ITextSanitizer textSanitizer = new TextSanitizer();
                pageTitle = textSanitizer.Sanitize(pageTitle);
                // A 50-character title keeps its first 35 characters plus "…"; one of 35 or fewer
                // is left whole.
                pageTitle = pageTitle.Length > 35 ? (pageTitle.Substring(0, 35) + "…") : pageTitle;

                // Sanitizing or a blank title can leave nothing usable, so the resource default is
                // returned instead.
                return string.IsNullOrWhiteSpace(pageTitle)
                    ? Resources.DefaultPageName
                    : pageTitle;
            }
        }

        private const string SubtitleDelimiter = " > ";

        private string _pageSubtitle;
        public string PageSubtitle
        {
            get
            {
                // Built on the first read and kept for the life of this instance.
                if (_pageSubtitle == null)
                {
                    string notebookName, sectionName, sectionGroupName, pageName;
                    GetCurrentNavigationAsPathOfNames(out pageName, out sectionName, out sectionGroupName, out notebookName);
                    // string.Concat treats null as empty, so a missing notebook name gives a
                    // subtitle starting with " > ".
                    var result = string.Concat(notebookName, SubtitleDelimiter);
                    // A section outside any group has no matching ID, so the group name is null
                    // and skipped: "Bio > Cells" rather than "Bio > Year 1 > Cells".
                    if (!String.IsNullOrEmpty(sectionGroupName))
                    {
                        result = string.Concat(result, sectionGroupName, SubtitleDelimiter);
                    }
                    _pageSubtitle = string.Concat(result, sectionName);
                }
                return _pageSubtitle;
            }
        }

        public string PageText
        {
            get
            {
                var text = string.Empty;
                var currentPageContent = GetCurrentPageContent();
                // Descendants runs in document order, so an outline's text comes before the OCR
                // text of any image nested inside it. ParseOutlineElement ignores Image nodes, so
                // this walk is what picks them up.
                foreach (var element in currentPageContent.Descendants())
                {
                    switch (element.Name.LocalName)
                    {
                        case "Outline":
                            text += ParseOutline(element);
                            break;
                        case "Image":
                            text += ParseImageOCR(element);
                            break;
                    }
                }
                return text;
            }
        }

        public bool HasPreviousPage
        {
            get
            {
                var pages = GetPagesOfCurrentSection();
                // FindIndex gives -1 when the current ID is not among the pages, which also yields
                // false here.
                return pages.FindIndex(p => p.Attribute("ID").Value == CurrentPage) > 0;
            }
        }

        public bool HasNextPage
        {
            get
            {
                var pages = GetPagesOfCurrentSection();
                return pages.FindIndex(p => p.Attribute("ID").Value == CurrentPage) < (pages.Count - 1);
            }
        }

        public void GoToPreviousPage()
        {
            var pages = GetPagesOfCurrentSection();
            // Each navigation call re-reads the section, so the order is the hierarchy's current
            // page order.
            var idx = pages.FindIndex(p => p.Attribute("ID").Value == CurrentPage);
            if (idx <= 0) throw new InvalidOperationException("No previous page to navigate to");
            CurrentPage = pages[idx - 1].Attribute("ID").Value;
        }

        public void GoToNextPage()
        {
            var pages = GetPagesOfCurrentSection();
            var idx = pages.FindIndex(p => p.Attribute("ID").Value == CurrentPage);
            // An ID missing from the list gives idx -1, which passes this check and moves to the
            // first page.
            if (idx >= (pages.Count - 1)) throw new InvalidOperationException("No next page to navigate to");
            CurrentPage = pages[idx + 1].Attribute("ID").Value;
        }

        public void NavigateHostToCurrentPage()
        {
            try
            {
                OneNoteApplication.NavigateTo(CurrentPage);
            }
            catch (Exception ex)
            {
                // Shouldn't ever happen, but in the past
                // there's been an issue with invalid pageids
                // not being removed and causing lots of issues.
                // Better just to log it and continue on.
                this._loggingHelper.LogException(ex);
            }
        }
        #endregion

        #region Private utility methods

        private List<XElement> GetPagesOfCurrentSection()
        {
            var sectionId = OneNoteApplication.Windows.CurrentWindow.CurrentSectionId;

            string section;
            // hsPages scope returns the section's XML down to its Page elements, each with an ID
            // attribute.
            OneNoteApplication.GetHierarchy(sectionId, Microsoft.Office.Interop.OneNote.HierarchyScope.hsPages, out section);
            XDocument sectionXml = XDocument.Parse(section);

            return sectionXml.Descendants().Where(d => d.Name.LocalName == "Page").ToList();
        }

        private void GetCurrentNavigationAsPathOfNames(out string pageTitle, out string sectionTitle, out string sectionGroupTitle, out string notebookTitle)
        {
            var notebookId = OneNoteApplication.Windows.CurrentWindow.CurrentNotebookId;
            var sectionGroupId = OneNoteApplication.Windows.CurrentWindow.CurrentSectionGroupId;
            var sectionId = OneNoteApplication.Windows.CurrentWindow.CurrentSectionId;

            string notebook;
            // The whole notebook is fetched at page scope so that the notebook, the section group
            // and the section can each be looked up by ID in one document.
            OneNoteApplication.GetHierarchy(notebookId, Microsoft.Office.Interop.OneNote.HierarchyScope.hsPages, out notebook);
            XDocument notebookXml = XDocument.Parse(notebook);

            notebookTitle = GetNameOfElementWithId(notebookId, notebookXml);
            sectionGroupTitle = GetNameOfElementWithId(sectionGroupId, notebookXml);
            sectionTitle = GetNameOfElementWithId(sectionId, notebookXml);

            // Reading PageTitle here fetches the page content again.
            pageTitle = PageTitle;
        }

        private static string GetNameOfElementWithId(string id, XDocument hierarchyXml)
        {
            // Takes the first element in document order whose ID matches; null when none matches
            // or it has no name attribute.
            var el = hierarchyXml.Descendants().FirstOrDefault(
                x => x.Attribute("ID") != null && x.Attribute("ID").Value == id);
            if (el != null && el.Attribute("name") != null)
                return el.Attribute("name").Value;
            return null;
        }

        private XElement GetCurrentPageContent()
        {
            var currentHierarchy = GetCurrentDocument();
            // Uses the root's own namespace, so the lookup works with whatever schema namespace
            // the XML carries.
            XNamespace ns1 = currentHierarchy.Root.Name.Namespace;
            var currentPage = currentHierarchy.Descendants(ns1 + "Page").FirstOrDefault();
            return currentPage;
        }

        private string ParseOutline(XElement outline)
        {
            var text = string.Empty;
            // Only direct OEChildren of the outline are read; deeper nesting is reached through
            // ParseOEChildren and ParseOutlineElement.
            var children = outline.Elements().Where(d => d.Name.LocalName == "OEChildren");
            foreach (var child in children)
            {
                text += ParseOEChildren(child);
            }
            return text;
        }

        private string ParseOEChildren(XElement oeChildren)
        {
            var text = string.Empty;
            // Only direct OE children are taken; each one recurses through ParseOutlineElement.
            var oes = oeChildren.Elements().Where(oe => oe.Name.LocalName == "OE");
            foreach (var oe in oes)
            {
                text += ParseOutlineElement(oe);
            }
            return text;
        }

        private string ParseOutlineElement(XElement outlineElement)
        {
            var text = string.Empty;

            var children = outlineElement.Elements();
            foreach (var child in children)
            {
                // Children are handled in document order, so nested items, lists and tables appear
                // where they sit in the outline.
                switch (child.Name.LocalName)
                {
                    case "OEChildren":
                        text += ParseOEChildren(child);
                        break;
                    case "OE":
                        text += ParseOutlineElement(child);
                        break;
                    case "List":
                        text += ParseList(child);
                        break;
                    case "Table":
                        text += ParseTable(child);
                        break;
                    case "T":
                        // Each text run ends with a newline, which is what separates paragraphs in
                        // the output.
                        text += child.Value + "\n";
                        break;
                    default:
                        break;
                }
            }

            return text;
        }

        private string ParseList(XElement list)
        {
            string text = string.Empty;
            var children = list.Elements();
            foreach (var child in children)
            {
                var type = child.Name.LocalName;
                switch (type)
                {
                    case "OE":
                        text += ParseOutlineElement(child);
                        break;
                    // A bullet adds "• " and a number adds its text attribute with no separator,
                    // so the marker runs straight into the following OE's text.
                    case "Bullet":
                        text += "• ";
                        break;
                    case "Number":
                        var attribute = child.Attribute("text");
                        if (attribute != null)
                        {
                            text += attribute.Value;
                        }
                        break;
                    default:
                        break;
                }

            }

            return text;
        }

        private string ParseTable(XElement table)
        {
            var text = string.Empty;

            //        /Table/Row/Cell/OEChildren/OE/T
            var rows = table.Elements().Where(r => r.Name.LocalName == "Row");
            foreach (var row in rows)
            {
                var cells = row.Elements().Where(c => c.Name.LocalName == "Cell");
                foreach (var cell in cells)
                {
                    // Cells are read row by row with no separator between them; each cell's text
                    // lines are split only by the newlines from its T elements.
                    var oeChildrens = cell.Elements().Where(oec => oec.Name.LocalName == "OEChildren");
                    foreach (var oec in oeChildrens)
                    {
                        text += ParseOEChildren(oec);
                    }
                }
            }

            return text;
        }

        private string ParseImageOCR(XElement image)
        {
            string text = string.Empty;
            // A container is kept only if at least one OCRText under it is non-empty. Once kept,
            // all its OCRText parts are added, empty ones included, each followed by a newline.
            var ocrDataList = image.Descendants().Where(d => d.Name.LocalName == "OCRData" && d.Descendants().Any(e => e.Name.LocalName == "OCRText" && e.Value != string.Empty));
            foreach (var container in ocrDataList)
            {
                var parts = container.Descendants().Where(e => e.Name.LocalName == "OCRText");
                foreach (var part in parts)
                {
                    text += part.Value + "\n";
                }
            }

            return text;
        }

        #endregion
    }
}

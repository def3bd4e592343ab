// Stand-in for OneNote's Application (Microsoft.Office.Interop.OneNote), the host program that can't be had.
// It serves one notebook kept as OneNote-style XML files in a folder: one file holds the hierarchy
// (one:Notebook > one:SectionGroup > one:Section > one:Page, each with ID and name, and
// isCurrentlyViewed="true" along the path of the page OneNote shows), each other file one one:Page's content.
// NavigateTo moves isCurrentlyViewed to the page it is given; nothing is written back to the folder.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.OneNote
{
    public enum HierarchyScope
    {
        hsPages
    }

    public class Application
    {
        private readonly XDocument _hierarchy;
        private readonly XDocument[] _pages;

        public Application(string notebookFolder)
        {
            var documents = Directory.GetFiles(notebookFolder, "*.xml").OrderBy(f => f).Select(f => XDocument.Load(f)).ToList();
            _hierarchy = documents.Single(d => d.Root.Name.LocalName != "Page");
            _pages = documents.Where(d => d.Root.Name.LocalName == "Page").ToArray();
            Windows = new Windows(this);
        }

        public Windows Windows { get; }

        public void GetHierarchy(string bstrStartNodeID, HierarchyScope hsScope, out string pbstrHierarchyXmlOut)
        {
            pbstrHierarchyXmlOut = Find(bstrStartNodeID).ToString();
        }

        public void GetPageContent(string bstrPageID, out string pbstrPageXmlOut)
        {
            var page = _pages.FirstOrDefault(p => (string)p.Root.Attribute("ID") == bstrPageID);
            if (page == null)
            {
                throw new ArgumentException("No page with the ID " + bstrPageID);
            }
            pbstrPageXmlOut = page.ToString();
        }

        public void NavigateTo(string bstrHierarchyObjectID)
        {
            var target = Find(bstrHierarchyObjectID);
            foreach (var viewed in _hierarchy.Descendants().Where(e => e.Attribute("isCurrentlyViewed") != null).ToList())
            {
                viewed.SetAttributeValue("isCurrentlyViewed", null);
            }
            foreach (var element in target.AncestorsAndSelf())
            {
                element.SetAttributeValue("isCurrentlyViewed", "true");
            }
        }

        internal string CurrentId(string kind)
        {
            var element = _hierarchy.Descendants().FirstOrDefault(e => e.Name.LocalName == kind && (string)e.Attribute("isCurrentlyViewed") == "true");
            return element == null ? string.Empty : (string)element.Attribute("ID");
        }

        private XElement Find(string id)
        {
            var element = _hierarchy.Descendants().FirstOrDefault(e => (string)e.Attribute("ID") == id);
            if (element == null)
            {
                throw new ArgumentException("No hierarchy object with the ID " + id);
            }
            return element;
        }
    }

    public class Windows
    {
        internal Windows(Application application)
        {
            CurrentWindow = new Window(application);
        }

        public Window CurrentWindow { get; }
    }

    public class Window
    {
        private readonly Application _application;

        internal Window(Application application)
        {
            _application = application;
        }

        public string CurrentNotebookId => _application.CurrentId("Notebook");

        public string CurrentSectionGroupId => _application.CurrentId("SectionGroup");

        public string CurrentSectionId => _application.CurrentId("Section");

        public string CurrentPageId => _application.CurrentId("Page");
    }
}

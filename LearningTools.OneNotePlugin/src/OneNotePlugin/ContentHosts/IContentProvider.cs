namespace LearningTools.ContentHosts
{
    /// <summary>
    /// The page of the host that the reader shows, and the way to the pages beside it
    /// </summary>
    public interface IContentProvider
    {
        string PageTitle { get; }

        string PageSubtitle { get; }

        string PageText { get; }

        bool HasPreviousPage { get; }

        bool HasNextPage { get; }

        void GoToPreviousPage();

        void GoToNextPage();

        /// <summary>
        /// Brings the host itself to the page this provider currently shows.
        /// </summary>
        void NavigateHostToCurrentPage();
    }
}

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// Texts of the UGSearchControl resource class, reached under the control's name from inside this namespace.
    /// </summary>
    public partial class UGSearchControl
    {
        public static string AdditionalMailboxesCheckboxText => Resources.UGSearchControl.AdditionalMailboxesCheckboxText;
        public static string AdditionalMailboxesCheckboxTextPst => Resources.UGSearchControl.AdditionalMailboxesCheckboxTextPst;
        public static string BStartSearchText => Resources.UGSearchControl.BStartSearchText;
        public static string EntireDbText => Resources.UGSearchControl.EntireDbText;
        public static string EntireDbTextPst => Resources.UGSearchControl.EntireDbTextPst;
        public static string FoundCountMask => Resources.UGSearchControl.FoundCountMask;
        public static string HasWordsEqualsNotHasWords => Resources.UGSearchControl.HasWordsEqualsNotHasWords;
        public static string InvalidDateFormatText => Resources.UGSearchControl.InvalidDateFormatText;
        public static string InvalidDateRange => Resources.UGSearchControl.InvalidDateRange;
        public static string Search => Resources.UGSearchControl.Search;
        public static string SearchCancelledMessageMask => Resources.UGSearchControl.SearchCancelledMessageMask;
        public static string SearchCompleteNoMatchStatusText => Resources.UGSearchControl.SearchCompleteNoMatchStatusText;
        public static string SearchCompleteStatusMask => Resources.UGSearchControl.SearchCompleteStatusMask;
        public static string SearchCompletedMessageMask => Resources.UGSearchControl.SearchCompletedMessageMask;
        public static string SearchDateAfterText => Resources.UGSearchControl.SearchDateAfterText;
        public static string SearchDateBeforeText => Resources.UGSearchControl.SearchDateBeforeText;
        public static string SearchStatusScopeMask => Resources.UGSearchControl.SearchStatusScopeMask;
        public static string SearchWithoutParameters => Resources.UGSearchControl.SearchWithoutParameters;
        public static string SearchingText => Resources.UGSearchControl.SearchingText;
    }
}

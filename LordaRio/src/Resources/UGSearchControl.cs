/*
 * Maps each search-control text to an entry in the product's string resources. Every static
 * property is an expression-bodied getter that passes a fixed path under
 * App/Strings/UGSearchControl to ProductManager.ReadResource and returns its result unchanged. The
 * class stores nothing, so each read of a property costs one resource lookup. It holds no state
 * and needs no setup or call order of its own.
 */
using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/UGSearchControl), read on each access so a language switch is seen.
    /// </summary>
    public static class UGSearchControl
    {
        /// <summary>
        /// The path literal, not the property name, decides which entry is read. Its last segment
        /// repeats the property name here and in every property below, so renaming either one
        /// should keep the two in step.
        /// </summary>
        public static string AdditionalMailboxesCheckboxText => ProductManager.ReadResource("App/Strings/UGSearchControl/AdditionalMailboxesCheckboxText");
        /// <summary>
        /// The Pst variant is a separate key with its own entry, not derived from the text above;
        /// the same holds for EntireDbTextPst.
        /// </summary>
        public static string AdditionalMailboxesCheckboxTextPst => ProductManager.ReadResource("App/Strings/UGSearchControl/AdditionalMailboxesCheckboxTextPst");
        public static string BStartSearchText => ProductManager.ReadResource("App/Strings/UGSearchControl/BStartSearchText");
        public static string ClearAll => ProductManager.ReadResource("App/Strings/UGSearchControl/ClearAll");
        public static string EntireDbText => ProductManager.ReadResource("App/Strings/UGSearchControl/EntireDbText");
        public static string EntireDbTextPst => ProductManager.ReadResource("App/Strings/UGSearchControl/EntireDbTextPst");
        /// <summary>
        /// Properties named Mask return the stored string exactly as ReadResource gives it; this
        /// class does no formatting or substitution.
        /// </summary>
        public static string FoundCountMask => ProductManager.ReadResource("App/Strings/UGSearchControl/FoundCountMask");
        public static string HasWordsEqualsNotHasWords => ProductManager.ReadResource("App/Strings/UGSearchControl/HasWordsEqualsNotHasWords");
        public static string InvalidDateFormatText => ProductManager.ReadResource("App/Strings/UGSearchControl/InvalidDateFormatText");
        public static string InvalidDateRange => ProductManager.ReadResource("App/Strings/UGSearchControl/InvalidDateRange");
        public static string LocationColumnText => ProductManager.ReadResource("App/Strings/UGSearchControl/LocationColumnText");
        public static string Search => ProductManager.ReadResource("App/Strings/UGSearchControl/Search");
        public static string SearchCancelledMessageMask => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchCancelledMessageMask");
        public static string SearchCompleteNoMatchStatusText => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchCompleteNoMatchStatusText");
        public static string SearchCompleteStatusMask => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchCompleteStatusMask");
        public static string SearchCompletedMessageMask => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchCompletedMessageMask");
        public static string SearchDateAfterText => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchDateAfterText");
        public static string SearchDateBeforeText => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchDateBeforeText");
        public static string SearchInLabelText => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchInLabelText");
        public static string SearchInQueueText => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchInQueueText");
        public static string SearchStatusScopeMask => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchStatusScopeMask");
        public static string SearchWithoutParameters => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchWithoutParameters");
        public static string SearchingText => ProductManager.ReadResource("App/Strings/UGSearchControl/SearchingText");
        /// <summary>
        /// A new text is added as one more getter of this same form with its own path.
        /// </summary>
        public static string StartSearchTooltip => ProductManager.ReadResource("App/Strings/UGSearchControl/StartSearchTooltip");
    }
}

using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Console texts, read from the product XML on each access so a language switch is seen.
    /// </summary>
    public static class CommandLine
    {
        private const string Root = "App/Strings/CommandLine/";

        public static string Error => ProductManager.ReadResource(Root + "Messages/Error");
        public static string PressAnyKey => ProductManager.ReadResource(Root + "Messages/PressAnyKey");
        public static string PressEnter => ProductManager.ReadResource(Root + "Messages/PressEnter");
        public static string IndexingTimeMsg => ProductManager.ReadResource(Root + "Messages/IndexingTime");
        public static string StartingIndexingMsg => ProductManager.ReadResource(Root + "Messages/StartingIndexing");
        public static string InvalidSign => ProductManager.ReadResource(Root + "Errors/InvalidSign");
        /// <summary>{0}: the command line.</summary>
        public static string UnknownArgument => ProductManager.ReadResource(Root + "Errors/UnknownArgument");
        /// <summary>{0}: the product name.</summary>
        public static string FileListWrongTypeMessage => ProductManager.ReadResource(Root + "Errors/FileListWrongType");
        /// <summary>{0}: the command line; {1}: the switch.</summary>
        public static string BadCombination => ProductManager.ReadResource(Root + "Errors/BadCombination");
        /// <summary>{0}: the product name; {1}: the switch.</summary>
        public static string ParametrNotSupport => ProductManager.ReadResource(Root + "Errors/ParametrNotSupport");
        /// <summary>{0}: the product name.</summary>
        public static string FiBadFormat => ProductManager.ReadResource(Root + "Errors/FiBadFormat");
        public static string OfBadFormat => ProductManager.ReadResource(Root + "Errors/OfBadFormat");
        /// <summary>{0}: the path.</summary>
        public static string CannotReplace => ProductManager.ReadResource(Root + "Errors/CannotReplace");
        /// <summary>{0}: the switch.</summary>
        public static string InvalideParametrValue => ProductManager.ReadResource(Root + "Errors/InvalideParametrValue");
        /// <summary>{0}: the switch; {1}: the value used instead.</summary>
        public static string InvalideParametrDefaultValue => ProductManager.ReadResource(Root + "Errors/InvalideParametrDefaultValue");
        public static string ForceTimeBadFormat => ProductManager.ReadResource(Root + "Errors/ForceTimeBadFormat");
    }
}

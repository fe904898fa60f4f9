using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// A named set of file masks (such as "*.edb;*.stm") of the file search form. A description
    /// without masks is the "all types" entry that filters nothing.
    /// </summary>
    public class FilterDescription
    {
        private readonly string _description;
        private readonly string[] _masks;
        private readonly List<Regex> _patterns;

        public FilterDescription(string description, string[] masks)
        {
            _description = description ?? string.Empty;
            _masks = (masks ?? new string[0]).Select(m => m.Trim()).Where(m => m.Length > 0).ToArray();
            _patterns = _masks.Select(m => new Regex("^" + Regex.Escape(m).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToList();
        }

        /// <summary>
        /// True for the filter typed by the user.
        /// </summary>
        public bool IsCustom { get; set; }

        /// <summary>
        /// True when there is no mask, so nothing is filtered and nothing is searched for.
        /// </summary>
        public bool IsEmpty
        {
            get { return _masks.Length == 0; }
        }

        /// <summary>
        /// The text shown in the filter list and beside the check box, with the masks.
        /// </summary>
        public string DisplayText
        {
            get { return IsEmpty ? _description : string.Format("{0} ({1})", _description, string.Join(";", _masks)); }
        }

        /// <summary>
        /// True when the file name (a path may be given) matches one of the masks.
        /// </summary>
        public bool IsMatch(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            var name = fileName.Substring(fileName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            return _patterns.Any(p => p.IsMatch(name));
        }

        public override string ToString()
        {
            return DisplayText;
        }

        /// <summary>
        /// Reads filters from "text|masks|text|masks..." where masks are separated by ';'. An
        /// empty masks part makes the "all types" entry.
        /// </summary>
        public static List<FilterDescription> CreateFromString(string filters)
        {
            var result = new List<FilterDescription>();
            var parts = (filters ?? string.Empty).Split('|');
            for (var i = 0; i + 1 < parts.Length; i += 2)
            {
                result.Add(new FilterDescription(parts[i], parts[i + 1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)));
            }
            return result;
        }
    }
}

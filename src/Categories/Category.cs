using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GreydwarfSorter.Categories
{
    public class Category
    {
        public string Id;
        public string Name;
        public string Area;
        /// <summary>
        /// Items is compiled lazily on first match; changes made to Items after that are not seen.
        /// </summary>
        public List<string> Rules = new List<string>();
        // advanced: prefab names or wildcard patterns, matched against
        // the prefab name only, never the display name or tags
        public List<string> Items = new List<string>();
        private List<Regex> _patterns;

        public Category(string id, string name, string area)
        {
            Id = id;
            Name = name;
            Area = area;
        }

        // "*" matches any run of characters, case is ignored
        public bool ListMatches(string prefab)
        {
            if (_patterns == null)
            {
                _patterns = new List<Regex>();
                foreach (string i in Items)
                    _patterns.Add(new Regex("^" + Regex.Escape(i).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
            }
            foreach (var p in _patterns) if (p.IsMatch(prefab)) return true;
            return false;
        }
    }
}

/*
 * Plain data holders for field mapping: a checkable source field, a mapping that joins several
 * source names into one destination, and a checkable list entry with its display text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;

namespace CustomContactsMac.Views
{
    public class SourceField
    {
        public string Name { get; set; } = "";
        public bool IsSelected { get; set; }

        /// <summary>
        /// Controls that display items through ToString show only the name.
        /// </summary>
        public override string ToString() => Name;
    }

    public class FieldMapping
    {
        public List<string> SourceFields { get; set; } = new List<string>();
        public string DestinationField { get; set; } = "";
    }

    public class DisplayedFieldMapping
    {
        public bool IsSelected { get; set; }
        public FieldMapping Mapping { get; set; } = new FieldMapping();
        public string DisplayText { get; set; } = "";
    }
}

/*
 * Holds the settings of one grid column. Every property has a private setter, so a ColumnData is
 * fixed once either of its two constructors has run.
 */
using System;

namespace Weltetia.DataGrid.Components
{
    public class ColumnData
    {
        public string field { get; private set; }

        public string format { get; private set; }

        public string title { get; private set; }

        public int width { get; private set; }

        public bool locked { get; private set; }

        public bool encoded { get; private set; }

        public bool largeText { get; private set; }

        /// <summary>
        /// Typed as Object, but it is only ever assigned null or the string passed to the second
        /// constructor.
        /// </summary>
        public Object template { get; private set; }

        /// <summary>
        /// Leaves template null and otherwise matches the constructor that takes a template string.
        /// </summary>
        public ColumnData(string field, string format, string title, int width, bool locked, bool encoded, bool largeText)
        {
            this.field = field;
            this.format = format;
            this.title = title;
            this.width = width;
            this.locked = locked;
            this.encoded = encoded;
            this.largeText = largeText;
            this.template = null;
        }

        public ColumnData(string field, string format, string title, int width, bool locked, bool encoded, bool largeText, String template)
        {
            this.field = field;
            this.format = format;
            this.title = title;
            this.width = width;
            this.locked = locked;
            this.encoded = encoded;
            this.largeText = largeText;
            this.template = template;
        }
    }
}

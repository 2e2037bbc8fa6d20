using System.Text;

namespace Weltetia.DataGrid.Components
{
    /// <summary>
    /// GridStyleComponent class holding grid text style information.
    /// </summary>
    public class GridStyleComponent
    {
        /// <summary>
        /// Gets or sets a value indicating whether [bold].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [bold]; otherwise, <c>false</c>.
        /// </value>
        public bool Bold { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is italic.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is italic; otherwise, <c>false</c>.
        /// </value>
        public bool Italic { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is underline.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is underline; otherwise, <c>false</c>.
        /// </value>
        public bool Underline { get; set; }

        /// <summary>
        /// Gets or sets the size of the text.
        /// </summary>
        /// <value>
        /// The size of the text.
        /// </value>
        public string TextSize { get; set; }

        /// <summary>
        /// Gets or sets the color of the text.
        /// </summary>
        /// <value>
        /// The color of the text.
        /// </value>
        public string TextColor { get; set; }

        /// <summary>
        /// Gets or sets the color of the background.
        /// </summary>
        /// <value>
        /// The color of the background.
        /// </value>
        public string BackgroundColor { get; set; }

        public GridStyleComponent()
        {

        }

        public GridStyleComponent(bool bold, bool italic, bool underline, string textSize, string textColor, string backgroundColor)
        {
            Bold = bold;
            Italic = italic;
            Underline = underline;
            TextSize = textSize;
            TextColor = textColor;
            BackgroundColor = backgroundColor;
        }

        public override string ToString()
        {
            var format = new StringBuilder();
            format.AppendFormat("font-weight: {0};", Bold ? "bold" : "normal");
            format.AppendFormat("font-style: {0};", Italic ? "italic" : "normal");
            format.AppendFormat("text-decoration: {0};", Underline ? "underline" : "none");
            if (!string.IsNullOrEmpty(TextSize) && !TextSize.Equals("(Auto)"))
            {
                int textSize;
                if (int.TryParse(TextSize, out textSize))
                {
                    format.AppendFormat("font-size: {0}px;", TextSize);
                }
                else
                {
                    format.AppendFormat("font-size: {0};", TextSize);
                }
            }
            if (!string.IsNullOrEmpty(TextColor))
            {
                format.AppendFormat("color: {0};", TextColor.ToString());
            }
            if (!string.IsNullOrEmpty(BackgroundColor))
            {
                format.AppendFormat("background-color: {0};", BackgroundColor.ToString());
            }
            return format.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using Weltetia.Data.Sources.Operations;

namespace Weltetia.DataGrid.Components
{
    /// <summary>
    /// Column Configuration settings for each column in Grid.
    /// </summary>
    public class ColumnConfiguration
    {
        public const int DEFAULT_COLUMN_WIDTH = 100;

        private string _displayName;
        public bool IsEncoded;
        private string _columnDisplayFormat;

        private int _columnWidth;
        private string _dataType;

        /// <summary>
        /// Gets or sets a value indicating whether [allow customization].
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow customization]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowCustomization { get; set; }

        /// <summary>
        /// Gets or sets the column caption of column.
        /// </summary>
        /// <value>
        /// The column caption.
        /// </value>
        public string ColumnCaption { get; set; }

        /// <summary>
        /// Gets or sets the name of displayed column header
        /// </summary>
        /// <value>
        /// The name of displayed column header.
        /// </value>
        public string DisplayName
        {
            get { return string.IsNullOrEmpty(_displayName) ? ColumnCaption : _displayName; }
            set { _displayName = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is freeze column.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is freeze column; otherwise, <c>false</c>.
        /// </value>
        public bool IsFreezeColumn { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the column holds HTML content.
        /// </summary>
        /// <value>
        /// <c>true</c> if the column holds HTML content; otherwise, <c>false</c>.
        /// </value>
        public bool isHtmlContent { get; set; }

        /// <summary>
        /// Gets or sets the position from left where column is being placed starting from 0.
        /// </summary>
        /// <value>
        /// The position from left.
        /// </value>
        public int PositionFromLeft { get; set; }

        /// <summary>
        /// Gets or sets the date display format.
        /// </summary>
        /// <value>
        /// The date display format.
        /// </value>
        public string DateDisplayFormat { get; set; }

        /// <summary>
        /// Gets or sets the number display format.
        /// </summary>
        /// <value>
        /// The number display format.
        /// </value>
        public NumberFormatting NumberFormatting { get; set; }

        public bool Descriptive { get; set; }

        /// <summary>
        /// Gets the column display format.
        /// </summary>
        /// <value>
        /// The column display format.
        /// </value>
        public string ColumnDisplayFormat
        {
            get
            {
                if (string.IsNullOrEmpty(_columnDisplayFormat))
                {
                    if (DataType.Equals("date", StringComparison.OrdinalIgnoreCase))
                    {
                        _columnDisplayFormat = string.Format("{{0: {0}}}", string.IsNullOrEmpty(DateDisplayFormat) ? "dd MMM yyyy" : DateDisplayFormat);
                    }
                    else if (DataType.Equals("number", StringComparison.OrdinalIgnoreCase))
                    {
                        _columnDisplayFormat = DataGridBuilder.GetNumberFormattingString(NumberFormatting);
                    }
                    else
                    {
                        _columnDisplayFormat = string.Empty;
                    }
                }

                return _columnDisplayFormat;
            }
        }

        /// <summary>
        /// Gets or sets the width of the column.
        /// </summary>
        /// <value>
        /// The width of the column.
        /// </value>
        public int ColumnWidth
        {
            get { return _columnWidth <= 0 ? DEFAULT_COLUMN_WIDTH : _columnWidth; }
            set { _columnWidth = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is large text].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is large text]; otherwise, <c>false</c>.
        /// </value>
        public bool IsLargeText { get; set; }

        /// <summary>
        /// Gets or sets the type of the underlying column.
        /// </summary>
        /// <value>
        /// The type of the column.
        /// </value>
        public string DataType { get { return string.IsNullOrEmpty(_dataType) ? "string" : _dataType; } set { _dataType = value; } } 

        /// <summary>
        /// Gets or sets the cell formatting.
        /// </summary>
        /// <value>
        /// The cell formatting.
        /// </value>
        public GridStyleComponent CellFormatting { get; set; }

        /// <summary>
        /// Gets or sets the conditional formattings.
        /// </summary>
        /// <value>
        /// The conditional formattings.
        /// </value>
        public IList<ColumnConditionalFormating> ConditionalFormattings { get; set; }
        public ColumnConfiguration()
        {
            ConditionalFormattings = new List<ColumnConditionalFormating>();
        }

        public ColumnConfiguration(int positionFromLeft) : this()
        {
            PositionFromLeft = positionFromLeft;
        }

        public ColumnConfiguration(int positionFromLeft, string columnCaption, string dataType, bool allowCustomization, bool IsRichText) : this()
        {
            PositionFromLeft = positionFromLeft;
            ColumnCaption = columnCaption;
            DataType = dataType;
            AllowCustomization = allowCustomization;
            IsEncoded = IsRichText;

        }

        public ColumnConfiguration(int positionFromLeft, string columnCaption, string displayName, string dataType, bool isFreezeColumn,
                                        string dateDisplayFormat, NumberFormatting numberFormatting, int columnWidth,
                GridStyleComponent cellFormatting, IList<ColumnConditionalFormating> conditionalFormattings)
        {
            ColumnCaption = columnCaption;
            DisplayName = displayName;
            DataType = dataType;
            IsFreezeColumn = isFreezeColumn;
            PositionFromLeft = positionFromLeft;
            ColumnWidth = columnWidth;
            DateDisplayFormat = dateDisplayFormat;
            NumberFormatting = numberFormatting;
            CellFormatting = cellFormatting;
            ConditionalFormattings = conditionalFormattings;
        }
    }
}

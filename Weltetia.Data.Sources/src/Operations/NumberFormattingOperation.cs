using System;
using System.Collections.Generic;

namespace Weltetia.Data.Sources.Operations
{
    /// <summary>
    /// Defines number format settings.
    /// </summary>
    public class NumberFormatSettings
    {
        /// <summary>
        /// Gets or sets the decimal separator.
        /// </summary>
        /// <value>
        /// The decimal separator.
        /// </value>
        public string DecimalSeparator { get; set; }
        /// <summary>
        /// Gets or sets the thousand separator.
        /// </summary>
        /// <value>
        /// The thousand separator.
        /// </value>
        public string ThousandSeparator { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NumberFormatSettings"/> class.
        /// </summary>
        /// <param name="decimalSeparator">The decimal separator.</param>
        /// <param name="thousandSeparator">The thousand separator.</param>
        public NumberFormatSettings(string decimalSeparator, string thousandSeparator)
        {
            DecimalSeparator = decimalSeparator;
            ThousandSeparator = thousandSeparator;
        }
    }

    public static class DefaultNumberFormats
    {
        /// <summary>
        /// Gets the default number formats.
        /// </summary>
        /// <value>
        /// The default number formats.
        /// </value>
        public static Dictionary<NumberFormatType, NumberFormatSettings> AvailableFormats { get; private set; }

        /// <summary>
        /// Initializes the <see cref="DefaultNumberFormats"/> class.
        /// </summary>
        static DefaultNumberFormats()
        {
            AvailableFormats = new Dictionary<NumberFormatType, NumberFormatSettings>();
            AvailableFormats.Add(NumberFormatType.None, new NumberFormatSettings("", ""));
            AvailableFormats.Add(NumberFormatType.Regular, new NumberFormatSettings(".", ","));
            AvailableFormats.Add(NumberFormatType.European, new NumberFormatSettings(",", "."));
        }
    }

    /// <summary>
    /// Defines number separator settings.
    /// </summary>
    public class NumberSeparator
    {
        private string _decimaleSeparator;
        private string _thousandSeparator;

        /// <summary>
        /// Gets or sets a value indicating whether [is number separator enabled].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is number separator enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool IsNumberSeparatorEnabled { get; set; }
        /// <summary>
        /// Gets or sets the type of the number format.
        /// </summary>
        /// <value>
        /// The type of the number format.
        /// </value>
        public NumberFormatType NumberFormatType { get; private set; }
        /// <summary>
        /// Gets or sets the decimal separator.
        /// </summary>
        /// <value>
        /// The decimal separator.
        /// </value>
        public string DecimalSeparator
        {
            get
            {
                if (!string.IsNullOrEmpty(_decimaleSeparator))
                    return _decimaleSeparator;
                else
                    return DefaultNumberFormats.AvailableFormats[NumberFormatType].DecimalSeparator;
            }
            set
            {
                _decimaleSeparator = value;
            }
        }
        /// <summary>
        /// Gets or sets the thousand separator.
        /// </summary>
        /// <value>
        /// The thousand separator.
        /// </value>
        public string ThousandSeparator
        {
            get
            {
                if (!string.IsNullOrEmpty(_thousandSeparator))
                    return _thousandSeparator;
                else
                    return DefaultNumberFormats.AvailableFormats[NumberFormatType].ThousandSeparator;
            }
            set
            {
                _thousandSeparator = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NumberSeparator"/> class.
        /// </summary>
        public NumberSeparator()
        {
            IsNumberSeparatorEnabled = true;
            NumberFormatType = NumberFormatType.Regular;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NumberSeparator" /> class.
        /// </summary>
        /// <param name="numberFormatType">Type of the number format.</param>
        public NumberSeparator(NumberFormatType numberFormatType)
        {
            IsNumberSeparatorEnabled = true;
            NumberFormatType = numberFormatType;
        }
    }

    /// <summary>
    /// Describes number scale unit.
    /// </summary>
    public class NumberScale
    {
        /// <summary>
        /// Gets or sets the symbol.
        /// </summary>
        /// <value>
        /// The symbol.
        /// </value>
        public string Symbol
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public int Value
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Defines single number scale unit value.
    /// </summary>
    public class NumberScaleSettings : IEnumerable<NumberScale>
    {
        private List<NumberScale> numberScales { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is number scaling enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is number scaling enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsNumberScalingEnabled { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="NumberScale"/> at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public NumberScale this[int index]
        {
            get { return numberScales[index]; }
            set { numberScales.Insert(index, value); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NumberScaleSettings"/> class.
        /// </summary>
        public NumberScaleSettings()
        {
            numberScales = new List<NumberScale>();
            IsNumberScalingEnabled = true;
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<NumberScale> GetEnumerator()
        {
            return numberScales.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator" /> object that can be used to iterate through the collection.
        /// </returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Defines number formatting settings.
    /// </summary>
    public class NumberFormatting
    {
        /// <summary>
        /// Gets or sets the number prefix.
        /// </summary>
        /// <value>
        /// The number prefix.
        /// </value>
        public string NumberPrefix { get; set; }
        /// <summary>
        /// Gets or sets the number suffix.
        /// </summary>
        /// <value>
        /// The number suffix.
        /// </value>
        public string NumberSuffix { get; set; }
        /// <summary>
        /// Gets or sets the round number.
        /// </summary>
        /// <value>
        /// The round number.
        /// </value>
        public int? RoundNumber { get; set; }
        /// <summary>
        /// Gets or sets the number separator.
        /// </summary>
        /// <value>
        /// The number separator.
        /// </value>
        public NumberSeparator NumberSeparator { get; set; }
        /// <summary>
        /// Gets or sets the number scales.
        /// </summary>
        /// <value>
        /// The number scales.
        /// </value>
        public NumberScaleSettings NumberScales { get; set; }
    }

    /// <summary>
    /// Defines number formattings for certain columns.
    /// </summary>
    public class NumberColumnFormattings
    {
        /// <summary>
        /// Gets or sets the formattings.
        /// </summary>
        /// <value>
        /// The formattings.
        /// </value>
        public IDictionary<string, NumberFormatting> Formattings { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [only client side number formatting enabled].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [only client side number formatting enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool OnlyClientSideNumberFormattingEnabled { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NumberColumnFormattings" /> class.
        /// </summary>
        public NumberColumnFormattings()
        {
            Formattings = new Dictionary<string, NumberFormatting>();
            OnlyClientSideNumberFormattingEnabled = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NumberColumnFormattings" /> class.
        /// </summary>
        /// <param name="formattings">The formattings.</param>
        /// <param name="clientSideOnly">if set to <c>true</c> [client side only].</param>
        public NumberColumnFormattings(Dictionary<string, NumberFormatting> formattings, bool clientSideOnly)
        {
            Formattings = formattings;
            OnlyClientSideNumberFormattingEnabled = clientSideOnly;
        }
    }
}

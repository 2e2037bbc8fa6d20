namespace Weltetia.Charts.DAL.Providers
{
    /// <summary>
    /// class to hold settings for number formatting
    /// </summary>
    public class NumberFormats
    {
        /// <summary>
        /// "1"- yes "0" No
        /// </summary>
        public string IsEuropeanFormat;

        public NumberFormats()
        {
            IsEuropeanFormat = "0";
        }
    }
}

using System;
using Weltetia.Common;

namespace Weltetia.Charts.Business
{
    /// <summary>
    /// An error of the charts that the user is shown; AdditionalInfo (from WeltetiaException) goes to the log.
    /// </summary>
    public class WeltetiaChartsException : WeltetiaException
    {
        public WeltetiaChartsException(string message)
            : base(message)
        {
        }

        public WeltetiaChartsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The current user may not read the chart's data source.
    /// </summary>
    public class WeltetiaChartAccessDeniedException : WeltetiaException
    {
        public WeltetiaChartAccessDeniedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The file named is not of a type the provider reads.
    /// </summary>
    public class InvalidFileExtension : WeltetiaException
    {
    }
}

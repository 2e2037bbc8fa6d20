using System;

namespace Weltetia.DataGrid
{
    /// <summary>
    /// Throws a WeltetiaDataGridNoDataToDisplayException when source configuration setup properly but no data available to display.
    /// </summary>   

    public class WeltetiaDataGridNoDataToDisplayException : WeltetiaDataGridException
    {
        public WeltetiaDataGridNoDataToDisplayException()
            : base(DataGridLocalizationHelper.Settings.GetLocalizedString("Exception_NoDataToDisplay"))
        { }

        public WeltetiaDataGridNoDataToDisplayException(Exception innerException)
            : base(DataGridLocalizationHelper.Settings.GetLocalizedString("Exception_NoDataToDisplay"), innerException)
        { }
    }

    /// <summary>
    /// Throws a WeltetiaDataGridNoRecordsFoundException when records are not found against supplied filter.
    /// </summary>   

    public class WeltetiaDataGridNoRecordsFoundException : WeltetiaDataGridException
    {
        public WeltetiaDataGridNoRecordsFoundException()
            : base(DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Exception_NoRecordsFound"))
        { }

        public WeltetiaDataGridNoRecordsFoundException(Exception innerException)
            : base(DataGridLocalizationHelper.Settings.GetLocalizedCommonString("Exception_NoRecordsFound"), innerException)
        { }
    }
}

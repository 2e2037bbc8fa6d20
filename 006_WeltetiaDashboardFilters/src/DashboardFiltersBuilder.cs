using Newtonsoft.Json;

namespace Weltetia.DashboardFilters
{
    public static class DashboardFiltersBuilder
    {
        /// <summary>
        /// The settings object the filters' client script renders the filters from.
        /// </summary>
        public static string GetDashboardFiltersSettings(DashboardFiltersConfiguration configuration, string dashboardFiltersPanelID, string lblMessageID, bool isPreview, string width, string pageUrl)
        {
            return JsonConvert.SerializeObject(new
            {
                configuration = configuration,
                panelID = dashboardFiltersPanelID,
                messageID = lblMessageID,
                isPreview = isPreview,
                width = width,
                pageUrl = pageUrl
            });
        }
    }
}

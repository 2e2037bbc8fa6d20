<%@ Page Language="C#" Inherits="Weltetia.Charts.DashboardFiltersWebRequestHandler" %>

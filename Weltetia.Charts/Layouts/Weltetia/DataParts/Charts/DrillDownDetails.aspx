<%@ Page Language="C#" Inherits="DrillDownDetails" %>
<html>
<head runat="server"><title>Drill-down details</title></head>
<body>
<form runat="server">
<asp:Panel ID="_chartPanel" runat="server" />
<asp:Panel ID="_chartPanelChartExport" runat="server" />
</form>
</body>
</html>

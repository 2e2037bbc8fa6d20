<%@ Control Language="C#" %>
<asp:Label ID="labelActivation" runat="server" CssClass="ccActivation" />
<asp:Panel ID="CCSPBreadCrumbContainer" runat="server" />
<asp:Panel ID="pnlFilter" runat="server">
  <asp:Image ID="imgApplyFilter" runat="server" />
  <asp:Image ID="imgRemoveFilter" runat="server" />
</asp:Panel>
<asp:Panel ID="pnlDrillChartType" runat="server">
  <asp:Image ID="imgDrillChartType" runat="server" />
</asp:Panel>
<asp:Panel ID="chartPanel" runat="server" />
<asp:Panel ID="chartPanelChartExport" runat="server" />
<asp:Panel ID="EditChartContainer" runat="server" />

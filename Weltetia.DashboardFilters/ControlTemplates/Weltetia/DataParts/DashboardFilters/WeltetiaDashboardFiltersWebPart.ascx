<%@ Control Language="C#" %>
<div id="dashboardFiltersPanelContainer">
<asp:Label ID="labelActivation" runat="server" />
<asp:Panel ID="dashboardFiltersPanel" runat="server" />
<asp:Panel ID="EditFilterContainer" runat="server" />
</div>

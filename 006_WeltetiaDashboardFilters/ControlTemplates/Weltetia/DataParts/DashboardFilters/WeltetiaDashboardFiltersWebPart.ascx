<%@ Control Language="C#" %>
<asp:Label ID="labelActivation" runat="server" />
<asp:Panel ID="dashboardFiltersPanel" runat="server" />
<asp:Panel ID="EditFilterContainer" runat="server" />

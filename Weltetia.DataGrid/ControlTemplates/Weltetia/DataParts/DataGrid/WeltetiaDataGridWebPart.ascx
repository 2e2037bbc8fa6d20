<%@ Control Language="C#" %>
<div id="dataGridPanelContainer">
<asp:Label ID="labelActivation" runat="server" />
<asp:Panel ID="dataGridPanel" runat="server" />
<asp:Panel ID="EditGridContainer" runat="server" />
</div>

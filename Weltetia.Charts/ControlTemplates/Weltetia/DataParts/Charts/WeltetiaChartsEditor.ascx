<%@ Control Language="C#" %>
<input type="button" id="btnStartDialog" runat="server" value="Start wizard" />
<input type="button" id="btnStartImport" runat="server" value="Import chart" />
<asp:Panel ID="pnlFilter" runat="server" />
<asp:Panel ID="pnlDrillChartType" runat="server" />
<asp:CheckBox ID="cbxEnableCaching" runat="server" Text="Enable caching" />
<asp:TextBox ID="txtCacheDuration" runat="server" />
<asp:CheckBox ID="cbxEnableAutoUpdate" runat="server" Text="Enable auto update" />
<asp:Label ID="lblRefreshInterval" runat="server" Text="Refresh interval" />
<asp:TextBox ID="txtRefreshInterval" runat="server" />

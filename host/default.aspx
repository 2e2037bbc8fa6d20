<%@ Page Language="C#" Inherits="Weltetia.Host.DefaultPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Weltetia data parts</title></head>
<body>
  <form id="form" runat="server">
  </form>
</body>
</html>

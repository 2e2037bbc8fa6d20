<%@ Page Language="C#" Inherits="Weltetia.DataGrid.WebRequestHandler" %>

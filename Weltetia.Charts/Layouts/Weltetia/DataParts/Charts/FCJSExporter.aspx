<%@ Page Language="C#" Inherits="Weltetia.Charts.Html5Exporter" %>

<%@ Page Language="C#" Inherits="Weltetia.Charts.WebServicePage" %>

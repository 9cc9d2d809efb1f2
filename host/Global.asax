<%@ Application Language="C#" Inherits="Zenvera.Host.Global" %>

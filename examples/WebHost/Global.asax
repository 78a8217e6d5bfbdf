<%@ Application Inherits="Evbetix.Examples.WebHost.Global" Language="C#" %>

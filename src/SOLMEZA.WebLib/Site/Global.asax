<%@ Application Language="C#" Inherits="SOLMEZA.WebLib.ASPx.SOLMEZAApplication" %>

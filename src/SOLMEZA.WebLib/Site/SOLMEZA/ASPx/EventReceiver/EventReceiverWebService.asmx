<%@ WebService Language="C#" Class="Pridavex.SB.VSAInterop.EventReceiver.EventReceiverWebService" %>

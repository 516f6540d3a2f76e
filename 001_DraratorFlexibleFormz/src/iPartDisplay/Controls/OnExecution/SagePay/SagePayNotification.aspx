<%@ Page Language="C#" AutoEventWireup="true" Inherits="Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay.SagePayNotification" %>
<!DOCTYPE html>
<html><head><title>SagePay notification</title></head>
<body><form id="form1" runat="server"></form></body></html>

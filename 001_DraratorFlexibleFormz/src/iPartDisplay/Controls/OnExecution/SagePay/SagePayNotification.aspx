<%@ Page Language="C#" AutoEventWireup="true" Inherits="Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay.SagePayNotification" %>

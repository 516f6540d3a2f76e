<%@ Page Language="C#" AutoEventWireup="true" Inherits="Drarator.FlexibleFormz.SAML.PassThroughLogin" %>
<!DOCTYPE html>
<html><head><title>Sign-on</title></head>
<body><form id="form1" runat="server"></form></body></html>

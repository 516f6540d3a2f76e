<%@ Page Language="C#" Async="true" AutoEventWireup="true" Inherits="Drarator.FlexibleFormz.AsyncPages.PublishGroup" %>
<!DOCTYPE html>
<html><head><title>Publish groups</title></head>
<body><form id="form1" runat="server"></form></body></html>

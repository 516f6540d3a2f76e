<%@ Page Language="C#" AutoEventWireup="true" Inherits="Drarator.FlexibleFormz.Explorer" %>
<%@ Register TagPrefix="telerik" Namespace="Telerik.Web.UI" Assembly="Drarator.OutsideLibraries" %>
<!DOCTYPE html>
<html><head runat="server"><title>Explorer</title></head>
<body>
    <form id="form2" runat="server">
        <telerik:RadScriptManager ID="RadScriptManager1" runat="server" />
        <telerik:RadFileExplorer ID="FileExplorer1" runat="server" />
    </form>
</body></html>

<%@ Page Language="C#" AutoEventWireup="true" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Runtime.Serialization" %>
<%@ Import Namespace="Asi.Business.ContentManagement" %>
<%@ Import Namespace="Drarator.FlexibleFormz" %>
<script runat="server">
    // The host's part: load the form part, read its settings and hand each value to the part's property of the same name.
    protected void Page_Init(object sender, EventArgs e)
    {
        var part = LoadControl("~/iParts/Drarator/Flexible Formz/FlexibleFormzDisplay.ascx");
        FlexibleFormzCommon settings;
        using (var file = File.OpenRead(Server.MapPath("~/App_Data/FlexibleFormz.xml")))
            settings = (FlexibleFormzCommon)new DataContractSerializer(typeof(FlexibleFormzCommon)).ReadObject(file);

        foreach (ContentParameter parameter in settings.GetCurrentParameterValues())
        {
            var property = part.GetType().GetProperty(parameter.Name);
            if (property == null || !property.CanWrite) continue;
            var value = parameter.CurrentValue;
            // The control list goes to the part in its text form.
            var controls = value as IEnumerable<CoDefinition.ControlCollection>;
            if (controls != null) value = string.Join(",", controls.Select(c => c.ToString()));
            property.SetValue(part, value, null);
        }
        FormHolder.Controls.Add(part);
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>Flexible Formz example</title></head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <h1>Flexible Formz example</h1>
        <asp:PlaceHolder ID="FormHolder" runat="server" />
    </form>
</body>
</html>

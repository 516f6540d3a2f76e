<%@ WebHandler Language="C#" Class="Drarator.FlexibleFormz.FileDownload" %>

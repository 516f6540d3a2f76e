<%@ WebService Language="C#" Class="Drarator.FlexibleFormz.WebServices.WebToolz" %>

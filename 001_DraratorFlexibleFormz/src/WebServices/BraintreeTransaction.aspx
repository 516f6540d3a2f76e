<%@ Page Language="C#" AutoEventWireup="true" Inherits="Drarator.FlexibleFormz.WebServices.BraintreeTransaction" %>

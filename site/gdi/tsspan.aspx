<%@ Page Language="C#" Inherits="gdi.tsspan" ValidateRequest="false" %>

<%@ Page Language="C#" Inherits="gdi.WebForm1" %>

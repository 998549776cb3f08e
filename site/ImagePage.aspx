<%@ Page Language="C#" Inherits="ImagePage" %>

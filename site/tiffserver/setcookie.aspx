<%@ Page Language="C#" Inherits="tiffserver.setcookie" %>

<%@ Page Language="C#" Inherits="TiffServerPdfPage" %>

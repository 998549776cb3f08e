<%@ Page Language="C#" %>
<%-- The viewer that TIFFServer.TIFFFileHandler frames for a TIFF's URL (at_url): page PN of the file, with links to the previous and next pages. --%>
<%
    string file = Server.MapPath(Request["at_url"]);
    int page;
    if (!Int32.TryParse(Request["PN"], out page) || page < 1)
        page = 1;
    int pages;
    using (System.IO.Stream s = System.IO.File.OpenRead(file))
    using (System.Drawing.Image img = System.Drawing.Image.FromStream(s))
        pages = img.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
    string self = "tiffserver.aspx?at_url=" + HttpUtility.UrlEncode(Request["at_url"]) + "&amp;PN=";
%>
<html><body>
<% if (page > 1) { %><a id="previous" href="<%= self + (page - 1) %>">Previous</a><% } %>
Page <%= page %> of <%= pages %>
<% if (page < pages) { %><a id="next" href="<%= self + (page + 1) %>">Next</a><% } %>
<br><img src="/ImagePage.aspx?FN=<%= HttpUtility.UrlEncode(file) %>&amp;PN=<%= page %>">
</body></html>

/*
 * Starts throwaway copies of the site for the tests and decodes the PNG pages it answers. Site
 * copies site/ (except temp) to a temporary folder, edits web.config by plain text replacement,
 * runs start.sh on a loopback port and polls setcookie.aspx until it answers 200; Dispose kills
 * the server and deletes the copy. Png reads the chunks itself, inflates the IDAT data and undoes
 * each row's filter so tests can check pixel colours. NetSite, CustomSite and DbSite differ only
 * in their replacements, and each xUnit collection shares one started site among its test classes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

/// <summary>
/// A copy of the site (site/), its web.config changed as given, started with start.sh on a
/// free loopback port; its client keeps the session cookie as a browser does.
/// </summary>
public class Site : IDisposable
{
    /// <summary>
    /// Four folders above the test binaries; site/, start.sh and tests/data are all found from
    /// here.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public readonly string Dir;
    /// <summary>The site's document folder (ts_doc_root).</summary>
    public readonly string Files;
    public readonly HttpClient Client;
    readonly Process server;

    public Site(params (string From, string To)[] config)
    {
        // The copy sits in a "site" subfolder so the server log, Dir + ".log", lands beside it,
        // and deleting the parent in Dispose removes both.
        string top = Directory.CreateTempSubdirectory("tiffserver").FullName;
        Dir = Path.Combine(top, "site");
        Copy(Path.Combine(Root, "site"), Dir);
        Files = Directory.CreateDirectory(Path.Combine(Dir, "docs")).FullName;
        string webConfig = Path.Combine(Dir, "web.config");
        string text = File.ReadAllText(webConfig);
        // Each pair replaces every occurrence in the whole text, in the given order; a From that
        // is not found changes nothing and raises no error.
        foreach (var (from, to) in config)
            text = text.Replace(from, to);
        File.WriteAllText(webConfig, text);

        int port = FreePort();
        // In bash -c, $0 is start.sh, $1 the port and $2 Dir; exec replaces the shell with
        // start.sh, so server.Id is the process that Dispose and the timeout kill.
        var start = new ProcessStartInfo("bash", new[] { "-c", "exec \"$0\" \"$1\" \"$2\" > \"$2.log\" 2>&1", Path.Combine(Root, "start.sh"), port.ToString(), Dir });
        server = Process.Start(start);
        // The cookie container carries the session cookie between requests, so the values
        // Session_Start copies from appSettings stay with one session; redirects are not followed,
        // so tests see them as they are sent.
        Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
            Timeout = TimeSpan.FromMinutes(3)
        };
        var until = DateTime.Now.AddMinutes(3);
        while (true)
        {
            try
            {
                // Result wraps connection errors in an AggregateException; while the server is
                // still starting, these are ignored and polling continues every half second.
                if (Client.GetAsync("tiffserver/setcookie.aspx").Result.StatusCode == HttpStatusCode.OK)
                    break;
            }
            catch (AggregateException) { }
            // After three minutes the server is killed and the exception names the log to read.
            if (DateTime.Now > until)
            {
                Run("kill", server.Id.ToString());
                throw new TimeoutException($"the site did not start: see {Dir}.log");
            }
            Thread.Sleep(500);
        }
    }

    public void Dispose()
    {
        Run("kill", server.Id.ToString());
        server.WaitForExit(30000);
        Directory.Delete(Path.GetDirectoryName(Dir), true);
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener is stopped so the site can bind
        // it, though another process could take it first.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from))
        {
            // temp is left out, so the copy starts with no audit.log or tiffserver.log and Audit
            // sees only this site's lines.
            if (Path.GetFileName(dir) != "temp")
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }

    /// <summary>The path of a committed test file.</summary>
    public static string Data(string name) => Path.Combine(Root, "tests", "data", name);

    /// <summary>A copy of a committed test file under Files.</summary>
    public string Doc(string name)
    {
        string path = Path.Combine(Files, name);
        File.Copy(Data(name), path, true);
        return path;
    }

    /// <summary>A file of the test's own under Files.</summary>
    public string Make(string name, string text)
    {
        string path = Path.Combine(Files, name);
        File.WriteAllText(path, text);
        return path;
    }

    public HttpResponseMessage Get(string url) => Client.GetAsync(url).Result;

    public string Text(string url) => Get(url).Content.ReadAsStringAsync().Result;

    public byte[] Bytes(string url) => Get(url).Content.ReadAsByteArrayAsync().Result;

    /// <summary>Whether the site refused the request for naming a path outside its document folder.</summary>
    public bool Refused(string url)
    {
        var response = Get(url);
        // Both a failing status and docPath's message are required, so a request that fails for
        // another reason does not count as refused.
        return !response.IsSuccessStatusCode && response.Content.ReadAsStringAsync().Result.Contains(" is outside the document folder.");
    }

    public string Post(string url, params (string Name, string Value)[] form) =>
        Client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))))
            .Result.Content.ReadAsStringAsync().Result;

    /// <summary>The page image of a file (any image the site reads) as the site renders it.</summary>
    public Png Render(string file) => new Png(Bytes("ImagePage.aspx?FN=" + Uri.EscapeDataString(file)));

    public string Audit() => File.ReadAllText(Path.Combine(Dir, "temp", "audit.log"));

    public static string Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true };
        using var process = Process.Start(info);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>A PDF's page count and each page's size in points, as pdfinfo reads them.</summary>
    public static string PdfInfo(byte[] pdf, params string[] options)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, pdf);
        string info = Run("pdfinfo", options.Append(path).ToArray());
        File.Delete(path);
        return info;
    }
}

/// <summary>An 8-bit RGB or RGBA PNG, decoded.</summary>
public class Png
{
    public readonly int Width, Height;
    readonly int channels;
    readonly byte[] pixels;

    public Png(byte[] png)
    {
        // Bytes 1 to 3 of the signature spell PNG; the IHDR width and height are big-endian at
        // offsets 16 and 20, and colour type 6 at offset 25 means four channels, anything else is
        // taken as three.
        Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
        Width = Int(png, 16);
        Height = Int(png, 20);
        channels = png[25] == 6 ? 4 : 3;
        var compressed = new MemoryStream();
        // A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, hence the step of
        // 12 plus the length; the IDAT data joined together form one zlib stream.
        for (int at = 8; at < png.Length; at += 12 + Int(png, at))
        {
            if (Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT")
                compressed.Write(png, at + 8, Int(png, at));
        }
        compressed.Position = 0;
        var raw = new MemoryStream();
        new ZLibStream(compressed, CompressionMode.Decompress).CopyTo(raw);
        byte[] data = raw.ToArray();
        int stride = Width * channels;
        pixels = new byte[stride * Height];
        for (int y = 0; y < Height; y++)
        {
            // Each row of the inflated data starts with its filter byte, so rows are stride + 1
            // bytes long there.
            int filter = data[y * (stride + 1)];
            for (int i = 0; i < stride; i++)
            {
                int at = y * stride + i;
                // a is the same channel one pixel left, b the byte above and c the byte
                // above-left, each 0 outside the image; filter 4 picks whichever is nearest to a +
                // b - c.
                int a = i >= channels ? pixels[at - channels] : 0;
                int b = y > 0 ? pixels[at - stride] : 0;
                int c = i >= channels && y > 0 ? pixels[at - stride - channels] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                int predictor = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                // The sum wraps modulo 256: for filter 1 with a = 250 and a stored 10, 260 becomes
                // 4.
                pixels[at] = (byte)(data[y * (stride + 1) + 1 + i] + predictor);
            }
        }
    }

    public (int R, int G, int B) this[int x, int y] =>
        (pixels[(y * Width + x) * channels], pixels[(y * Width + x) * channels + 1], pixels[(y * Width + x) * channels + 2]);

    /// <summary>Whether a pixel of the rectangle is near the colour.</summary>
    public bool Has(int x1, int y1, int x2, int y2, (int R, int G, int B) colour)
    {
        // x2 and y2 are exclusive; a pixel counts as near when every channel differs from the
        // colour by less than 60.
        for (int y = y1; y < y2; y++)
            for (int x = x1; x < x2; x++)
            {
                var p = this[x, y];
                if (Math.Abs(p.R - colour.R) < 60 && Math.Abs(p.G - colour.G) < 60 && Math.Abs(p.B - colour.B) < 60)
                    return true;
            }
        return false;
    }

    static int Int(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
}

/// <summary>
/// Runs the site with its web.config unchanged.
/// </summary>
public class NetSite : Site { }

/// <summary>The custom store (ts_net_backend CUSTOM); its text PDFs on letter pages.</summary>
public class CustomSite : Site
{
    public CustomSite() : base(("key=\"ts_net_backend\" value=\"\"", "key=\"ts_net_backend\" value=\"CUSTOM\""),
        ("<value>A4</value>", "<value>LETTER</value>")) { }
}

/// <summary>The DB backend, the SQL Server stand-in on a port of its own; one pooled connection, so
/// that a connection left open makes the next request fail.</summary>
public class DbSite : Site
{
    public DbSite() : this(FreePort()) { }

    /// <summary>
    /// The port is picked before the base constructor runs, so the connection string can name it;
    /// the backend setting changes from .NET to DB.
    /// </summary>
    DbSite(int port) : base(("\".NET\"", "\"DB\""), (">.NET<", ">DB<"), ("Server=127.0.0.1;", $"Server=127.0.0.1,{port};Max Pool Size=1;Connect Timeout=5;")) { }

    /// <summary>Runs SQL on the stand-in's data file; a value "@file:path" is that file's bytes.</summary>
    public string Sql(string sql, params string[] values) => Run("python3", new[] {
        "-c", "import sqlite3, sys; c = sqlite3.connect(sys.argv[1]); "
            + "v = [open(a[6:], 'rb').read() if a.startswith('@file:') else a for a in sys.argv[3:]]; "
            + "print(c.execute(sys.argv[2], v).fetchall()); c.commit()",
        Path.Combine(Dir, "App_Data", "tiffserver_docs.db"), sql }.Concat(values).ToArray());
}

[CollectionDefinition("NET")]
public class NetCollection : ICollectionFixture<NetSite> { }

[CollectionDefinition("CUSTOM")]
public class CustomCollection : ICollectionFixture<CustomSite> { }

[CollectionDefinition("DB")]
public class DbCollection : ICollectionFixture<DbSite> { }

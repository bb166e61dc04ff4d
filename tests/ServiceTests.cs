/*
 * Runs WebService both as a separate dotnet process driven by command-line arguments and
 * in-process, checking static file serving, response headers and MIME types, the proxy endpoint's
 * status codes, and the reports sent over TCP to a service manager. The helpers pick a free
 * loopback port, create a temporary folder holding two files, and make blocking GET requests
 * through one shared HttpClient.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using EasyGame;
using VELVADOR;
using Xunit;

public class ServiceTests
{
    private static readonly HttpClient _client = new HttpClient();

    private static string Url()
    {
        // Port 0 lets the OS choose a free port; the probe is stopped before returning so the
        // service under test can bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        return url;
    }

    private static string Root()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(root + "/a.txt", "hello");
        File.WriteAllText(root + "/b.mp3", "mp3");
        return root;
    }

    private static HttpResponseMessage Get(string url)
    {
        // .Result blocks until the response arrives, and non-success statuses come back as a
        // message rather than an exception, so tests can assert on StatusCode.
        return _client.GetAsync(url).Result;
    }

    [Fact]
    public void ProgramServesFilesAndWritesSettings()
    {
        string dir = Root();
        string url = Url();
        // The stub's LaunchCmdline reads each argument as a method name followed by one value per
        // parameter, so "Launch" takes url and dir; the working directory is dir, where the
        // settings file is expected.
        ProcessStartInfo info = new ProcessStartInfo("dotnet", new[] { typeof(WebService).Assembly.Location, "Launch", url, dir }) { WorkingDirectory = dir, RedirectStandardOutput = true };
        Process process = Process.Start(info);
        string body = null;
        // Polls up to 100 times, 100 ms apart, while the child process starts listening;
        // GetStringAsync throws until it succeeds, and the catch swallows that.
        for (int i = 0; i < 100 && body == null; i++)
        {
            try { body = _client.GetStringAsync(url + "a.txt").Result; }
            catch { Thread.Sleep(100); }
        }
        process.Kill();
        Assert.Equal("hello", body);
        Assert.True(File.Exists(dir + "/StaticResService.cfg"));
        // Index 1 is "Launch"; an unknown name makes the stub throw ArgumentException, whose
        // message must reach standard output prefixed with "error:".
        info.ArgumentList[1] = "Bogus";
        Assert.Contains("error:unknown command: Bogus", Process.Start(info).StandardOutput.ReadToEnd());
    }

    [Fact]
    public void FilesCarryHeadersAndTypes()
    {
        // AppSettings is a static field, so this value is shared with every test in the process.
        Configuration<AppSetting>.AppSettings.cacheControl = "max-age=60";
        string url = Url();
        // Two prefixes joined by ';'; only the second is requested below.
        new WebService().Launch(Url() + ";" + url, Root());
        HttpResponseMessage file = Get(url + "a.txt");
        Assert.Equal("max-age=60", file.Headers.CacheControl.ToString());
        Assert.Equal(new[] { "*" }, file.Headers.GetValues("Access-Control-Allow-Origin"));
        Assert.Equal("audio/mpeg", Get(url + "b.mp3").Content.Headers.ContentType.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, Get(url + "c.txt").StatusCode);
    }

    [Fact]
    public void ProxyFetchesAbsoluteHttpUrls()
    {
        string url = Url();
        new WebService().Launch(url, Root());
        // Expected: no url gives 204, a non-http scheme 400, the service's own a.txt its body, and
        // a missing upstream file 502.
        Assert.Equal(HttpStatusCode.NoContent, Get(url + "proxy").StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, Get(url + "proxy?url=ftp://x/a.txt").StatusCode);
        Assert.Equal("hello", Get(url + "proxy?url=" + url + "a.txt").Content.ReadAsStringAsync().Result);
        Assert.Equal(HttpStatusCode.BadGateway, Get(url + "proxy?url=" + url + "c.txt").StatusCode);
    }

    [Fact]
    public void ReportsToServiceManager()
    {
        TcpListener manager = new TcpListener(IPAddress.Loopback, 0);
        manager.Start();
        WebService service = new WebService();
        // ReadLine works because the stub's Send writes one JSON object per line: the session id
        // first, then "Running" after Launch, then a sample.
        service.ConnectServiceManager("127.0.0.1", ((IPEndPoint)manager.LocalEndpoint).Port, "s1").Wait();
        StreamReader reader = new StreamReader(manager.AcceptTcpClient().GetStream());
        Assert.Contains("\"s1\"", reader.ReadLine());
        service.Launch(Url(), Root());
        Assert.Contains("Running", reader.ReadLine());
        Assert.Contains("[{\"Item\":1}]", reader.ReadLine());
    }
}

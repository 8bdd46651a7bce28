/*
 * Test fixture that copies the example site and the test site into one temporary folder, starts
 * the example host on it through bash, and waits until both test pages render. It then sends the
 * tests' GET and POST requests to that host. The constructor sets Site, Port and host once, and
 * every request uses them. Dispose stops the process and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DalroZo.Tests;

/// <summary>
/// Starts the example host once (example/start) on a copy of example/ plus the test site in
/// tests/Site, on free loopback ports, and stops it when the tests are done.
/// </summary>
public sealed class ExampleHost : IDisposable
{
    /// <summary>
    /// Requests use the Chrome agent unless told otherwise; OtherAgent is an Internet Explorer 11
    /// string for the browser-specific branches.
    /// </summary>
    public const string ChromeAgent = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";
    public const string OtherAgent = "Mozilla/5.0 (Windows NT 10.0; Trident/7.0; rv:11.0) like Gecko";

    public readonly string Site = Path.Combine(Path.GetTempPath(), "dalrozo-site-" + Guid.NewGuid().ToString("N"));
    public readonly int Port = FreePorts();
    readonly Process host;

    public ExampleHost()
    {
        string repo = AppContext.BaseDirectory;
        // Walks up from the test binaries' folder until it finds example/start, which marks the
        // repository root.
        while (!File.Exists(Path.Combine(repo, "example", "start")))
        {
            repo = Path.GetDirectoryName(repo)!;
        }
        Copy(Path.Combine(repo, "example"), Site);
        // The test site is copied second, so its files overwrite same-named ones from example/.
        // The sp2010 copy of Part.aspx is made after both, without overwrite.
        Copy(Path.Combine(repo, "tests", "Site"), Site);
        File.Copy(Path.Combine(Site, "Part.aspx"), Path.Combine(Site, "sp2010", "Part.aspx"));
        host = Process.Start("bash", new[] { Path.Combine(repo, "example", "start"), Site, Port.ToString() });
        // The first view of a test page records only the install date, so the properties that later
        // requests set are not saved as its personalization.
        var deadline = DateTime.Now.AddMinutes(5);
        // Get returns "" while the host refuses connections, so this polls once a second until
        // both pages contain AEOC, the host exits or five minutes pass.
        while (!Get("Part.aspx").Contains("AEOC") || !Get("sp2010/Part.aspx").Contains("AEOC"))
        {
            if (DateTime.Now > deadline || host.HasExited)
            {
                throw new InvalidOperationException("The example host did not start.");
            }
            Thread.Sleep(1000);
        }
    }

    public string Get(string path, string agent = ChromeAgent)
    {
        return Send(new HttpRequestMessage(HttpMethod.Get, path), agent);
    }

    public string Post(string path, Dictionary<string, string> form)
    {
        return Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) }, ChromeAgent);
    }

    string Send(HttpRequestMessage request, string agent)
    {
        using var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + Port + "/"), Timeout = TimeSpan.FromMinutes(2) };
        // A null agent sends no User-Agent header at all; the SharePoint 2010 test relies on this.
        if (agent != null)
        {
            request.Headers.UserAgent.ParseAdd(agent);
        }
        try
        {
            return client.Send(request).Content.ReadAsStringAsync().Result;
        }
        catch (HttpRequestException)
        {
            return "";
        }
    }

    static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(from, file);
            // Build output and App_Data are skipped, so the copy starts with no personalization
            // store.
            if (relative.StartsWith("bin") || relative.StartsWith("App_Data"))
            {
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, relative))!);
            File.Copy(file, Path.Combine(to, relative), true);
        }
    }

    /// <summary>A free port whose next port (the FastCGI server's) is free too.</summary>
    static int FreePorts()
    {
        // Port 0 lets the system pick a free port; the loop retries until port+1 also binds.
        while (true)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            try
            {
                var next = new TcpListener(IPAddress.Loopback, port + 1);
                next.Start();
                next.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    public void Dispose()
    {
        // kill sends SIGTERM first; if the host hasn't exited ten seconds later, its whole process
        // tree is killed, and only then is the folder deleted.
        Process.Start("kill", host.Id.ToString()).WaitForExit();
        if (!host.WaitForExit(10000))
        {
            host.Kill(true);
        }
        Directory.Delete(Site, true);
    }
}

/*
 * End-to-end tests run the XServiceUpdater executable from a throwaway install folder and check
 * its console output, exit code and resulting files. Install builds the folder, Serve hosts a body
 * for one loopback request, and Run launches the updater with a URL and reads its output after
 * exit. The tests cover a successful update, missing or bad downloads, and waiting for a running
 * XService.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class UpdaterTests
{
    // A fresh install folder with a copy of the build and of the XService stand-in.
    static string Install()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "XService*"))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        return dir;
    }

    static (string Output, int ExitCode) Run(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(dir, "XServiceUpdater"), args) { RedirectStandardOutput = true };
        // Each run gets its own new temp directory through TMPDIR, so separate runs share no
        // temporary files.
        psi.Environment["TMPDIR"] = Directory.CreateTempSubdirectory().FullName;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (output, p.ExitCode);
    }

    // Serves body once on 127.0.0.1 and returns its URL.
    static string Serve(byte[] body)
    {
        // Binding port 0 lets the OS pick a free port; the listener is stopped so HttpListener can
        // then claim that same port.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}/";
        t.Stop();
        var l = new HttpListener();
        l.Prefixes.Add(url);
        l.Start();
        // Only one request is answered, so each returned URL serves its body once.
        _ = Task.Run(async () =>
        {
            var c = await l.GetContextAsync();
            await c.Response.OutputStream.WriteAsync(body);
            c.Response.Close();
        });
        return url + "update.zip";
    }

    [Fact]
    public void UpdateReplacesFilesAndStartsXService()
    {
        var dir = Install();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "old");
        var zip = new MemoryStream();
        // leaveOpen keeps the memory stream usable, and disposing the archive finishes the zip
        // before ToArray reads it.
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(a.CreateEntry("a.txt").Open())) w.Write("new");
            using (var w = new StreamWriter(a.CreateEntry("sub/b.txt").Open())) w.Write("b");
        }
        var (output, exitCode) = Run(dir, Serve(zip.ToArray()));
        Assert.Contains("Güncelleme tamamlandı", output);
        Assert.Equal(0, exitCode);
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "sub", "b.txt")));
        Assert.Contains("XService started in " + dir, output);
    }

    [Fact]
    public void FailuresAreReportedAndStartNothing()
    {
        Assert.Contains("İndirme adresi belirtilmedi", Run(Install()).Output);
        // Both cases must fail: a connection to loopback port 1, and a three-byte body that is not
        // a zip archive.
        foreach (var url in new[] { "http://127.0.0.1:1/update.zip", Serve(new byte[] { 1, 2, 3 }) })
        {
            var (output, exitCode) = Run(Install(), url);
            Assert.Contains("Güncelleme hatası", output);
            Assert.NotEqual(0, exitCode);
            Assert.DoesNotContain("XService started", output);
        }
    }

    [Fact]
    public void WaitsWhileXServiceRuns()
    {
        var dir = Install();
        File.Copy("/bin/sleep", Path.Combine(dir, "XService"));
        // /bin/sleep runs as XService with argument 4, so it stays alive about four seconds;
        // HasExited after Run shows the updater did not exit before it.
        using var xservice = Process.Start(Path.Combine(dir, "XService"), "4");
        Run(dir, "http://127.0.0.1:1/update.zip");
        Assert.True(xservice.HasExited);
    }
}

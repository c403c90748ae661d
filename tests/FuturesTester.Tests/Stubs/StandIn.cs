using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace FuturesTester.Tests.Stubs;

/// <summary>
/// The outside servers' stand-in (stubs/outside.py) on a free port, over a data folder made by
/// stubs/make-data.py in a temp folder; stopped and removed on Dispose.
/// </summary>
public sealed class StandIn : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ft-stubs-" + Guid.NewGuid().ToString("N"));
    public string Data => Path.Combine(Dir, "data");
    public string Store => Path.Combine(Dir, "store");
    public string CaFile { get; private set; } = "";
    public int Port { get; private set; }
    public string ProxyUrl => $"http://127.0.0.1:{Port}";
    public static string Repo { get; } = FindRepo();
    readonly Process? _server;

    public StandIn(string makeArgs = "", Action<StandIn>? before = null)
    {
        Directory.CreateDirectory(Store);
        Run("python3", $"\"{Path.Combine(Repo, "stubs", "make-data.py")}\" --out \"{Data}\" {makeArgs}");
        before?.Invoke(this);
        var start = new ProcessStartInfo("python3")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            ArgumentList = { Path.Combine(Repo, "stubs", "outside.py"), "--data", Data, "--state", Path.Combine(Dir, "state"), "--port", "0" },
        };
        _server = Process.Start(start)!;
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        var ready = _server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the stand-in did not start");
        // ready http://127.0.0.1:PORT ca=PATH state=PATH
        var words = ready.Split(' ');
        Port = new Uri(words[1]).Port;
        CaFile = words[2]["ca=".Length..];
    }

    /// <summary>An HttpClient handler that goes through the stand-in and trusts only its CA.</summary>
    public HttpClientHandler Handler()
    {
        var ca = X509CertificateLoader.LoadCertificateFromFile(CaFile);
        return new HttpClientHandler
        {
            Proxy = new WebProxy(ProxyUrl), UseProxy = true,
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
            {
                if (cert is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
                using var chain = new X509Chain();
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(ca);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(cert);
            },
        };
    }

    /// <summary>The settings a child program needs to reach the stand-in.</summary>
    public void Point(ProcessStartInfo p)
    {
        p.Environment["HTTPS_PROXY"] = ProxyUrl;
        p.Environment["SSL_CERT_FILE"] = CaFile;
        p.Environment["NO_PROXY"] = "";
    }

    /// <summary>Runs the console program with the settings that point it at the stand-in: exit code and output.</summary>
    public (int Code, string Output) Cli(params string[] args)
    {
        var p = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        p.ArgumentList.Add(CliDll());
        foreach (var a in args) p.ArgumentList.Add(a);
        Point(p);
        using var run = Process.Start(p)!;
        var output = run.StandardOutput.ReadToEndAsync();
        var error = run.StandardError.ReadToEndAsync();
        if (!run.WaitForExit(TimeSpan.FromMinutes(3))) { run.Kill(true); throw new TimeoutException(string.Join(" ", args)); }
        run.WaitForExit();
        return (run.ExitCode, output.Result + error.Result);
    }

    /// <summary>FuturesTester.Cli.dll as the solution build leaves it: beside the test binaries, in the same
    /// artifacts folder (bin/FuturesTester.Cli/debug), or in its project's bin folder.</summary>
    static string CliDll()
    {
        var here = new DirectoryInfo(AppContext.BaseDirectory);
        var found = new[]
        {
            Path.Combine(here.FullName, "FuturesTester.Cli.dll"),
            Path.Combine(here.Parent!.Parent!.FullName, "FuturesTester.Cli", here.Name, "FuturesTester.Cli.dll"),
            Path.Combine(Repo, "FuturesTester.Cli", "bin", here.Parent.Name, here.Name, "FuturesTester.Cli.dll"),
        }.FirstOrDefault(File.Exists);
        return found ?? throw new FileNotFoundException("FuturesTester.Cli.dll is not built (dotnet build FuturesTester.sln)");
    }

    public static string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args}: {error.Result}");
        return output.Result;
    }

    /// <summary>The folder of FuturesTester.sln above the test binaries, else above this source file
    /// (builds with --artifacts-path put the binaries outside the repository).</summary>
    static string FindRepo([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) ?? "" })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "FuturesTester.sln"))) return d.FullName;
        throw new InvalidOperationException("FuturesTester.sln not found above " + AppContext.BaseDirectory);
    }

    public void Dispose()
    {
        if (_server is { HasExited: false }) _server.Kill();
        _server?.WaitForExit();
        _server?.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

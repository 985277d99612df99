/*
 * Shared harness for the headless Avalonia tests. Lay resets the sample install and its patch
 * version, copies stubs/site into a temporary site and lets a test alter it. It then starts the
 * built UpdateServer, once per run, on a free loopback port. Open shows a real MainWindow and
 * waits until its view model enables the button. All state is static, so the assembly turns off
 * parallel tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using TM_Updater;

[assembly: AvaloniaTestApplication(typeof(TM_Updater.Tests.Stubs))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TM_Updater.Tests;

/// Lays the sample install and a site for the stand-in update server, which it starts once for the test run.
public static class Stubs
{
    /// <summary>
    /// A fixed install folder: tests write patchversion.txt here and read the patched files back
    /// from it.
    /// </summary>
    public const string Install = "/Applications/The Miracle.app/Contents/MacOS/";
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    private static readonly string Site = Directory.CreateTempSubdirectory("tm-site").FullName;
    private static Process? _server;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Walks up the parent folders from the test output folder until one holds a stubs folder.
    /// </summary>
    private static string FindRoot(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    /// The sample install at the given patch number, and the sample site (changed by `site`, given its folder).
    public static void Lay(int patchVersion = 50, Action<string>? site = null)
    {
        // Waits for the reset script, so the version file below lands on a fresh install.
        Process.Start("sh", [Path.Combine(Root, "stubs/install.sh")]).WaitForExit();
        File.WriteAllText(Install + "patchversion.txt", $"client version 1.0.3\npatch version {patchVersion}\n");
        var patches = Path.Combine(Site, "tmpatches");
        // Clears the previous copy, so a change made by an earlier test's callback does not carry
        // over.
        if (Directory.Exists(patches))
            Directory.Delete(patches, true);
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs/site"), "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(Site, Path.GetRelativePath(Path.Combine(Root, "stubs/site"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // The callback runs after the copy, so it can delete or rewrite patch folders before they
        // are served.
        site?.Invoke(patches);
        StartServer();
    }

    private static void StartServer()
    {
        // The server is started only once; later Lay calls only refresh the files it serves from
        // Site.
        if (_server != null)
            return;
        // Port 0 makes the system choose a free port; the listener is stopped at once so the
        // server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var dll = Directory.EnumerateFiles(Path.Combine(Root, "stubs/UpdateServer/bin"), "UpdateServer.dll",
            SearchOption.AllDirectories).First();
        _server = Process.Start("dotnet", [dll, "--site", Site, "--urls", url]);
        // When the test process exits, this kills the server and removes the temporary site.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            _server.Kill();
            Directory.Delete(Site, true);
        };
        // Processes started after this, such as the updater in Button_StartsTheProgramAndExits,
        // inherit the URL.
        Environment.SetEnvironmentVariable("TM_UPDATES_URL", url);
        using var client = new HttpClient();
        // Polls every 200 ms until patch 50's list is served; once 100 tries have failed, the
        // filter no longer matches and the exception escapes.
        for (var tries = 0; ; tries++)
        {
            try
            {
                client.GetAsync(url + "/tmpatches/50/patches.txt").Result.EnsureSuccessStatusCode();
                return;
            }
            catch when (tries < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    public static async Task Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        // Returns after 30 seconds even if the condition is still false, and callers assert
        // afterwards.
        while (!condition() && watch.Elapsed.TotalSeconds < 30)
            await Task.Delay(50);
    }

    /// Whether a stand-in has written its whole record.
    public static bool Recorded(string record) => File.Exists(record) && File.ReadAllText(record).EndsWith('\n');

    /// The real MainWindow, shown, once its version check has ended.
    public static async Task<(MainWindow, MainWindowViewModel)> Open()
    {
        var window = new MainWindow();
        window.Show();
        var viewModel = (MainWindowViewModel)window.DataContext!;
        // The button being enabled is taken as the end of the version check.
        await Until(() => viewModel.ButtonActivation);
        return (window, viewModel);
    }
}

using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using static TM_Updater.Tests.Stubs;

namespace TM_Updater.Tests;

public class UpdaterTests
{
    /// <summary>
    /// The readme the sample install starts with; the theory hashes it and checks that the file is
    /// left as it is.
    /// </summary>
    private const string Readme = "Silverfen client\nPatch notes: none yet.\n";

    [AvaloniaFact]
    public async Task VersionCheck_ShowsBothVersionsAndOffersThePatch()
    {
        Lay();
        var (_, viewModel) = await Open();
        // Lay's default install is at 50, and the sample site offers patches up to 52.
        Assert.Contains("Versione corrente: 50\nVersione remota: 52", viewModel.RecapText);
        Assert.Equal("Patchami tutto!", viewModel.ButtonText);

        // A version file with no number must give the file error and fall back to offering the
        // game.
        File.WriteAllText(Install + "patchversion.txt", "client version\npatch version ?\n");
        (_, viewModel) = await Open();
        Assert.Contains("Errore nel file \"patchversion.txt\"", viewModel.RecapText);
        Assert.Equal("Avvia il gioco", viewModel.ButtonText);

        // With tmpatches gone, the server's Directory.GetDirectories throws, so the version
        // request fails.
        Lay(site: patches => Directory.Delete(patches, true));
        (_, viewModel) = await Open();
        Assert.Contains("Errore nel contattare il server", viewModel.RecapText);
        Assert.Equal("Avvia il gioco", viewModel.ButtonText);
    }

    [AvaloniaFact]
    public async Task PatchAll_BringsTheSampleInstallTo52()
    {
        Lay();
        var (_, viewModel) = await Open();
        viewModel.ButtonClicked();
        // The button text switching to the game start marks the end of patching.
        await Until(() => viewModel.ButtonText == "Avvia il gioco");

        Assert.Equal("Silverfen client\nPatch notes: new bridge at Fenwick.\n", File.ReadAllText(Install + "readme.txt"));
        Assert.Equal("volume=8\nlanguage=it\n", File.ReadAllText(Install + "config.txt"));
        Assert.Equal("Patch 52.\n", File.ReadAllText(Install + "news.txt"));
        // Downloaded patch files must not be left in tmpatches.
        Assert.Empty(Directory.GetFiles(Install + "tmpatches"));
        Assert.Equal("client version 1.0.3\npatch version 52\n", File.ReadAllText(Install + "patchversion.txt"));
        Assert.Contains("Tutte le patch sono state completate.", viewModel.RecapText);
    }

    [AvaloniaFact]
    public async Task PatchAll_OverwritesALongerFileLeftInTmpatches()
    {
        // Starting at 51 applies only patch 52, while a stale zip holds a 1000-character news.txt;
        // the shorter "Patch 52." must replace it with no x left over.
        Lay(51);
        Directory.CreateDirectory(Install + "tmpatches");
        using (var stale = ZipFile.Open(Install + "tmpatches/extra.zip", ZipArchiveMode.Create))
        using (var writer = new StreamWriter(stale.CreateEntry("news.txt", CompressionLevel.NoCompression).Open()))
            writer.Write(new string('x', 1000));
        var (_, viewModel) = await Open();
        viewModel.ButtonClicked();
        await Until(() => viewModel.ButtonText == "Avvia il gioco");

        Assert.Equal("Patch 52.\n", File.ReadAllText(Install + "news.txt"));
        Assert.Equal("client version 1.0.3\npatch version 52\n", File.ReadAllText(Install + "patchversion.txt"));
    }

    // Patch 51 of the sample site, with its list replaced (null: no list) and a broken.zip beside it;
    // {hash} is the install's readme as it is.
    [AvaloniaTheory]
    [InlineData("1.1.1;readme.txt.bin,{hash}", "Skipping readme.txt, già patchato.", "Avvia il gioco", 51)]
    [InlineData("1.1.1;readme.txt.bin,0123", "...update fallito.", "Aggiornami!", 50)]
    [InlineData("1.1.1;broken.zip,0123", "Errore nel patchare", "Aggiornami!", 50)]
    [InlineData("1.1.1;missing.txt.bin,0123", "Downloading: missing.txt.bin...errore:", "Aggiornami!", 50)]
    [InlineData(null, "Errore nella lista delle patch", "Aggiornami!", 50)]
    [InlineData("1.2.0;readme.txt.bin,0123", "È necessario aggiornare TMUpdater!", "Aggiornami!", 50)]
    public async Task PatchAll_KeepsTheFileUnlessTheListAndHashAllowIt(string? list, string message, string button, int version)
    {
        // Lowercase hex SHA-256 of the readme, put in for {hash}. With that hash the readme is
        // skipped and the version reaches 51. A wrong hash, a file that is not a zip, a missing
        // file, no list, or a list giving 1.2.0 in place of 1.1.1 all keep version 50.
        var hash = Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Readme)));
        Lay(site: patches =>
        {
            // Only patch 51 stays, so the run can move the install from 50 to 51 at most.
            Directory.Delete(Path.Combine(patches, "52"), true);
            File.Delete(Path.Combine(patches, "51/patches.txt"));
            File.WriteAllText(Path.Combine(patches, "51/broken.zip"), "not a zip");
            if (list != null)
                File.WriteAllText(Path.Combine(patches, "51/patches.txt"), list.Replace("{hash}", hash));
        });
        var (_, viewModel) = await Open();
        viewModel.ButtonClicked();
        // Waits for the expected text with the button enabled again.
        await Until(() => viewModel.ButtonText == button && viewModel.ButtonActivation);

        Assert.Contains(message, viewModel.RecapText);
        Assert.Equal(button, viewModel.ButtonText);
        // In every case readme.txt keeps its text: either it already matches, or the patch is
        // refused or fails.
        Assert.Equal(Readme, File.ReadAllText(Install + "readme.txt"));
        Assert.Equal($"client version 1.0.3\npatch version {version}\n", File.ReadAllText(Install + "patchversion.txt"));
    }

    [AvaloniaFact]
    public async Task StartGame_WithoutMono_SaysSoAndStaysOpen()
    {
        Lay(52);
        // With the mono binary removed, starting the game at version 52 must be reported in the
        // recap.
        File.Delete("/Library/Frameworks/Mono.framework/Versions/Current/bin/mono");
        var (_, viewModel) = await Open();
        Assert.Equal("Avvia il gioco", viewModel.ButtonText);
        viewModel.ButtonClicked();
        // Checked right after the click with no wait, so the failure must be reported before
        // ButtonClicked returns.
        Assert.Contains("Non hai installato Mono correttamente?", viewModel.RecapText);
    }

    [AvaloniaFact]
    public async Task Logo_HandsTheNewsAddressToTheOpener()
    {
        var record = Path.Combine(Root, "stubs/xdg-open.log");
        var path = Environment.GetEnvironmentVariable("PATH");
        // The stubs folder goes first on PATH, so an xdg-open there is found before any other; it
        // writes the record read below.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + path);
        try
        {
            Lay();
            var (window, _) = await Open();
            var logo = window.GetVisualDescendants().OfType<Image>().Single();
            // Clicks at 10,10 inside the logo, turned into window coordinates.
            window.MouseDown(logo.TranslatePoint(new Point(10, 10), window)!.Value, MouseButton.Left);
            await Until(() => Recorded(record));
            // The address comes quoted and is followed by a space and a newline, in the record's
            // format.
            Assert.Equal("\"https://silverfen.example/category/news/\" \n", File.ReadAllText(record));
        }
        finally
        {
            // Restores PATH and removes the record so later tests start clean.
            Environment.SetEnvironmentVariable("PATH", path);
            File.Delete(record);
        }
    }

    // The two buttons that end the updater run it as a child under the display, pressed with xdotool.
    [Theory]
    [InlineData(50, "WELDAZO Updater2.dll", Install + "WELDAZO Self-Updater.log",
        "\"" + Install + "WELDAZO Updater\" \"" + Install + "WELDAZO Updater2.dll\" \n")]
    [InlineData(52, null, "/Library/Frameworks/Mono.framework/Versions/Current/bin/mono.log",
        "\"" + Install + "TmClient.exe\" \"DYLD_LIBRARY_PATH=" + Install + "osx/\" \n")]
    public void Button_StartsTheProgramAndExits(int patchVersion, string? besideUpdater, string record, string expected)
    {
        Lay(patchVersion);
        // The built updater runs as a separate process, so it uses the real desktop lifetime, not
        // the headless one.
        var updater = Path.Combine(AppContext.BaseDirectory, "WELDAZO Updater");
        var newUpdater = Path.Combine(AppContext.BaseDirectory, besideUpdater ?? "none");
        // At 50 an empty WELDAZO Updater2.dll beside the updater makes the button hand over to the
        // self-updater; at 52, without it, the button starts TmClient.exe through mono.
        if (besideUpdater != null)
            File.WriteAllText(newUpdater, "");
        using var child = Process.Start(updater)!;
        try
        {
            var watch = Stopwatch.StartNew();
            // Tab moves focus to the button and space presses it; this repeats until the record is
            // complete or 60 seconds pass.
            while (!Recorded(record) && watch.Elapsed.TotalSeconds < 60)
            {
                Process.Start("xdotool", ["key", "Tab", "sleep", "0.3", "key", "space", "sleep", "1"]).WaitForExit();
            }
            Assert.Equal(expected, File.ReadAllText(record));
            // After launching the program, the updater must exit on its own within 10 seconds.
            Assert.True(child.WaitForExit(10_000));
        }
        finally
        {
            // Deleting a file that does not exist, such as "none", does not throw, so this also
            // runs for the case without a new updater.
            File.Delete(newUpdater);
            if (!child.HasExited)
                child.Kill();
        }
    }
}

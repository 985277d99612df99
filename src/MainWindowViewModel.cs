/*
 * Drives a game updater window: VersionCheck reads the local patch number, asks a SOAP service for
 * the newer patches and sets the button label, and ButtonClicked uses that label to choose the
 * next action. The actions are relaunching through a separate self-updater, patching the game, or
 * starting the game. Patching goes from DownloadPatches to PatchFiles, which fetches a per-patch
 * manifest, then to DownloadFileAsync, which saves each file into a staging folder, then to
 * ApplyPatches, which applies binary deltas or extracts zips, checks SHA-256 hashes, clears the
 * staging folder and writes the new number back to patchversion.txt. Every status line is appended
 * to one shared StringBuilder and republished whole through RecapText.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using System.ComponentModel;
using System.IO.Compression;
using Fossil;
using TM_Updater.PatchService;

namespace TM_Updater;

/// <summary>
/// Bindable state for the main window. VersionCheck must finish before a "Patchami tutto!" click,
/// because that click reads _patchlist, which only VersionCheck fills.
/// </summary>
public class MainWindowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Every setter raises PropertyChanged on each assignment, even when the value has not changed,
    /// so repeated RecapText writes always refresh the bound text.
    /// </summary>
    public string ButtonText { get => _buttonText; set { _buttonText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ButtonText")); } }
    public bool ButtonActivation { get => _buttonActivation; set { _buttonActivation = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ButtonActivation")); } }
    public long DownloadProgress { get => _downloadProgress; set { _downloadProgress = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadProgress))); } }
    public long DownloadSize { get => _downloadSize; set { _downloadSize = value;  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadSize))); } }
    public int ApplyProgress { get => _applyProgress; set { _applyProgress = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApplyProgress))); } }
    public int ApplyLength { get => _applyLength; set { _applyLength = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApplyLength))); } }
    public string RecapText { get => _recapText; set { _recapText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RecapText))); } }

    /// <summary>
    /// Raised by the bindable property setters above, using the property name as the argument.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Staging folder where downloaded patch files are saved; ApplyPatches empties it after a
    /// successful run.
    /// </summary>
    private const string PatchesPath = "/Applications/The Miracle.app/Contents/MacOS/tmpatches/";
    /// <summary>
    /// The environment variable takes precedence; the patch list, the manifests, the file downloads
    /// and the SOAP endpoint all build on this base URL.
    /// </summary>
    private static readonly string UpdatesUrl = Environment.GetEnvironmentVariable("TM_UPDATES_URL") ?? "https://updates.example";
    
    /// <summary>
    /// Resolved in the field initializer, so MainWindow.Instance must already hold a window with a
    /// "MainText" TextBox when this view model is constructed. The code sets its CaretIndex to the
    /// text length to scroll to the newest line.
    /// </summary>
    private readonly TextBox _mainscroll = MainWindow.Instance.Get<TextBox>("MainText");
    /// <summary>
    /// Compared against the minimum updater version that each patch manifest declares; a manifest
    /// asking for more than this sends the user to self-update.
    /// </summary>
    private readonly Version _updaterVersion = new ("1.1.1");
    /// <summary>
    /// Holds the whole status log; each message is appended and the full text is reassigned to
    /// RecapText.
    /// </summary>
    private readonly StringBuilder _stringB = new ();
    
    // Neccessary to update new patches
    private List<Patch> _patchlist;
    /// <summary>
    /// Null after any failure in DownloadPatches, and ButtonClicked reads null as "patching
    /// failed".
    /// </summary>
    private Version _minUpdaterVersion;
    /// <summary>
    /// The label doubles as the state key that ButtonClicked switches on, so its strings must match
    /// the case labels exactly.
    /// </summary>
    private string _buttonText = "Checking...";
    
    // Needed to Check if an update is needed.
    private int _clientVersion;
    /// <summary>
    /// Largest PatchId returned by the service.
    /// </summary>
    private int _serverVersion;
    
    // Needed in case an update patch fails. (will not attempt to update again)
    private int _currentPatch;

    // Needed to update self-updater
    private static string _selfupdateargs;

    // General vars
    private bool _buttonActivation;

    // Used to update procs for updating download and applying
    private long _downloadProgress;
    /// <summary>
    /// A nonzero starting maximum, so progress bars have a valid range before the first download
    /// reports a Content-Length.
    /// </summary>
    private long _downloadSize = 100;
    private int _applyProgress;
    /// <summary>
    /// Starting value until ApplyPatches sets the real count of staged files.
    /// </summary>
    private int _applyLength = 100;
    
    // "Final" string that explains your status
    private string _recapText = "";

    /// <summary>
    /// Endpoint configuration passed to the SOAP client in CheckPatchDelta.
    /// </summary>
    private const PatchServiceSoapClient.EndpointConfiguration Endpoint =
        PatchServiceSoapClient.EndpointConfiguration.PatchServiceSoap;

    
    /// <summary>
    /// All state comes from field initializers, so the constructor does nothing.
    /// </summary>
    public MainWindowViewModel()
    {
    }
    
    //  UPDATER CHECK BUTTON LOGIC

    public async Task VersionCheck()
    {
        // Short await before the synchronous file and service work that follows.
        await Task.Delay(100);
        // Parses the third space-separated token of patchversion.txt's second line. When the file
        // can't be read, ClientPatchVersion returns "Errore" tokens, the parse fails, and control
        // drops to the error text at the end.
        if (int.TryParse(ClientPatchVersion()[2], out _clientVersion))
        {
            // Failures here include an unreachable service (the blocking .Result surfaces its
            // exception) and an empty patch list, because Max throws on an empty sequence. Both
            // leave the game launchable but not updated.
            try
            {
                // Keeps the list so a later "Patchami tutto!" click can download from it without
                // asking the service again.
                _patchlist = CheckPatchDelta(_clientVersion);
                _serverVersion = _patchlist.Max((patch) => patch.PatchId);
            }
            catch (Exception ex)
            {
                RecapText = _stringB.AppendLine($"Errore nel contattare il server: {ex.Message}").ToString();
                RecapText = _stringB.AppendLine("Puoi avviare il gioco ma non sei aggiornato!").ToString();
                ButtonText = "Avvia il gioco";
                ButtonActivation = true;
                return;
            }
            
            RecapText = _stringB.AppendLine($"Versione corrente: {_clientVersion.ToString()}").ToString();
            RecapText = _stringB.AppendLine($"Versione remota: {_serverVersion.ToString()}\n").ToString();

            // The self-update check comes before the version comparison, so a staged new updater
            // DLL wins even when the game is already current.
            if (NeedsUpdate())
            {
                RecapText = _stringB.AppendLine("Il WELDAZO Updater si deve aggiornare.\n").ToString();
                RecapText = _stringB.AppendLine("Clicca il pulsante \"Aggiornami!\",").ToString();
                RecapText = _stringB.AppendLine("si riavvia da solo alla fine.\n").ToString();
                ButtonText = "Aggiornami!";
                ButtonActivation = true;
                return;
            }
            // Any difference in version enables patching, not only a server version that is
            // greater.
            if (_serverVersion != _clientVersion)
            {
                ButtonText = "Patchami tutto!";
                ButtonActivation = true;
                return;
            }

            // If serverVersion and clientVersion are the same:
            RecapText = _stringB.AppendLine("Puoi avviare il gioco!").ToString();
            ButtonText = "Avvia il gioco";
            ButtonActivation = true;
            return;
        }
        // If Patchversion.txt is corrupted:
        RecapText = _stringB.AppendLine("Errore nel file \"patchversion.txt\"").ToString();
        RecapText = _stringB.AppendLine("Puoi avviare il gioco ma non sei aggiornato!").ToString();
        ButtonText = "Avvia il gioco";
        ButtonActivation = true;
    }

    //  BUTTON LOGIC
    
    public async void ButtonClicked()
    {
        // The button label acts as the state machine. Each label set by VersionCheck or
        // DownloadPatches selects one branch here.
        switch (ButtonText)
        {
            // Update the patcher
            case "Aggiornami!" when UpdateApplication():
                // Runs only if the `when` guard, UpdateApplication, returned true and filled
                // _selfupdateargs. A false guard falls through to the next "Aggiornami!" case,
                // which only reports the error.
                try
                {
                    // Starts the self-updater with the current executable path and the new DLL
                    // path as arguments, then kills this process so the updater's own file is
                    // released.
                    var startInfo = new ProcessStartInfo("/Applications/The Miracle.app/Contents/MacOS/WELDAZO Self-Updater")
                    {
                        UseShellExecute = true,
                        Arguments = _selfupdateargs
                    };
                    Process.Start(startInfo);
                    Process.GetCurrentProcess().Kill();
                }
                catch (Exception ex)
                {
                    RecapText = _stringB.AppendLine("\nErrore nell'avvio del Self-Updater, riprova o riscarica la cartella di gioco.").ToString();
                    RecapText = _stringB.AppendLine($"\nErrore: {ex.Message}").ToString();
                    _mainscroll.CaretIndex = _mainscroll.Text.Length;
                }
                
                break;
            case "Aggiornami!":
                RecapText = _stringB.AppendLine("\nErrore nell'avvio del Self-Updater, riprova o riscarica la cartella di gioco.").ToString();
                _mainscroll.CaretIndex = _mainscroll.Text.Length;
                break;
            // Update the game
            case "Patchami tutto!":
                // Reads the local version again, because earlier patch runs may have rewritten
                // patchversion.txt since VersionCheck ran.
                if (int.TryParse(ClientPatchVersion()[2], out _clientVersion))
                {
                    await Task.Delay(10);
                    await DownloadPatches();
                    // DownloadPatches leaves three outcomes in _minUpdaterVersion: a version above
                    // ours, which means self-update; null, which means a download, apply or
                    // manifest failure; or otherwise success. When it is null, Version's operator
                    // treats null as smaller, so this test is false and the null branch handles
                    // it.
                    if (_updaterVersion < _minUpdaterVersion)
                    {
                        ButtonText = "Aggiornami!";
                        ButtonActivation = true;
                    }
                    else if (_minUpdaterVersion == null)
                    {
                        RecapText = _stringB.AppendLine("\nIl nuovo TMUpdater si usa dalla patch 50+.").ToString();
                        RecapText = _stringB.AppendLine("\nSe sei indietro, riscarica la cartella di gioco.").ToString();
                        _mainscroll.CaretIndex = _mainscroll.Text.Length;
                        ButtonText = "Aggiornami!";
                        ButtonActivation = true;
                    }
                    else
                    {
                        RecapText = _stringB.AppendLine("\nTutte le patch sono state completate.").ToString();
                        _mainscroll.CaretIndex = _mainscroll.Text.Length;
                        ButtonText = "Avvia il gioco";
                        ButtonActivation = true;
                    }
                }
                else
                {
                    //Errore in file PatchVersion.txt
                    RecapText = _stringB.AppendLine("Errore nel file \"patchversion.txt\"").ToString();
                    RecapText = _stringB.AppendLine("Puoi avviare il gioco ma non sei aggiornato!").ToString();
                    _mainscroll.CaretIndex = _mainscroll.Text.Length;
                    ButtonText = "Avvia il gioco";
                    ButtonActivation = true;
                }
                break;
            // Launch game
            case "Avvia il gioco":
                try
                {
                    // On Windows the client is started by a relative name, which resolves against
                    // the working directory. On other systems a fixed runtime binary is started
                    // with the client path and a library-path string as arguments. A successful
                    // launch is followed by killing this process.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        Process.Start("TmClient.exe");
                        Process.GetCurrentProcess().Kill();
                    }
                    else
                    {
                        Process.Start("/Library/Frameworks/Mono.framework/Versions/Current/bin/mono", "\"/Applications/The Miracle.app/Contents/MacOS/TmClient.exe\" \"DYLD_LIBRARY_PATH=/Applications/The Miracle.app/Contents/MacOS/osx/\"");
                        Process.GetCurrentProcess().Kill();
                    }
                }
                catch
                {
                    // Any failure to start the process lands here; the button stays on "Avvia il
                    // gioco" so the user can try again.
                    RecapText = _stringB.AppendLine("Non hai installato Mono correttamente?").ToString();
                }
                break;
        }
    }

    //  HELPER FUNCTIONS
    
    private async Task DownloadPatches()
    {
        // Walks _patchlist from the last index to the first and skips an entry whose PatchId
        // equals _clientVersion. After each successful ApplyPatches, _clientVersion moves to that
        // patch.
        for (int i = _patchlist.Count - 1; i >= 0; i--)
        {
            ButtonText = "Patching";
            ButtonActivation = false;
            if (_clientVersion != _patchlist[i].PatchId)
            {
                // Fetches this patch's manifest. It returns the minimum updater version and a map
                // from file name to the expected SHA-256 after patching, or a pair of nulls on
                // failure.
                var (minUpdater, patchHash) = await PatchFiles($"{UpdatesUrl}/tmpatches/{_patchlist[i].PatchUrl}");
                _minUpdaterVersion = minUpdater;
                // A failed manifest returns with _minUpdaterVersion already set to null, which
                // ButtonClicked reports as failure.
                if (patchHash != null && _minUpdaterVersion != null) // if null something went wrong
                {

                    // Stops before downloading anything when this patch needs a newer updater;
                    // later patches in the list are not attempted.
                    if (_updaterVersion < _minUpdaterVersion)
                    {
                        RecapText = _stringB.AppendLine("È necessario aggiornare TMUpdater!").ToString();
                        _mainscroll.CaretIndex = _mainscroll.Text.Length;
                        ButtonText = "Aggiornami!";
                        ButtonActivation = true;
                        return;
                    }

                    RecapText = _stringB.AppendLine($"Scarico la patch: {_patchlist[i].PatchId}").ToString();
                    _mainscroll.CaretIndex = _mainscroll.Text.Length;

                    using (var client = new HttpClient())
                    {
                        // Maps each manifest key to its URL under this patch's folder; the same
                        // key becomes the file name in the staging folder and the lookup key in
                        // ApplyPatches.
                        var patches = patchHash.ToDictionary(patch => patch.Key, patch => $"{UpdatesUrl}/tmpatches/{_patchlist[i].PatchUrl}/{patch.Key}");
                        
                        foreach (var patch in patches)
                        {
                            RecapText = _stringB.Append($"Downloading: {patch.Key}").ToString();
                            try
                            {
                                // Any exception, such as a non-success HTTP status from
                                // EnsureSuccessStatusCode, aborts the whole run and marks it
                                // failed. Files already saved stay in the staging folder.
                                await DownloadFileAsync(client, patch.Key, patch.Value);
                            }
                            catch (Exception ex)
                            {
                                RecapText = _stringB.AppendLine($"...errore: {ex.Message}").ToString();
                                _mainscroll.CaretIndex = _mainscroll.Text.Length;
                                _minUpdaterVersion = null;
                                return;
                            }
                            RecapText = _stringB.Append("...done!\n").ToString();
                            _mainscroll.CaretIndex = _mainscroll.Text.Length;
                        }
                    }
                    
                    RecapText = _stringB.AppendLine().ToString();
                    
                    // The patch id that ApplyPatches writes into patchversion.txt when it
                    // succeeds.
                    _currentPatch = _patchlist[i].PatchId;

                    // A false result stops the run, so later patches never build on a partly
                    // patched install.
                    if (!await ApplyPatches(_currentPatch, patchHash))
                    {
                        _minUpdaterVersion = null;
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Returns the hash as 64 lowercase hex characters with BitConverter's dashes removed, which is
    /// the form the manifest hashes are compared in.
    /// </summary>
    private static string CalculateSha256(byte[] data)
    {
        using SHA256 sha256 = SHA256.Create();
        byte[] hash = sha256.ComputeHash(data);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
    
    /// <summary>
    /// Processes every file in the staging folder, not only the files named in patchHash, and then
    /// records `patch` as the installed version. Any exception outside the retry loop's IOException
    /// handler is caught at the end and returns false. That includes a staged file name missing
    /// from patchHash, which throws KeyNotFoundException.
    /// </summary>
    private async Task<bool> ApplyPatches(int patch, IReadOnlyDictionary<string, string> patchHash)
    {
        try
        {
            if (!Directory.Exists(PatchesPath))
                Directory.CreateDirectory(PatchesPath);

            // Materialised first, so ApplyLength is the full staged file count before any file is
            // processed.
            var files = new DirectoryInfo(PatchesPath)
                .EnumerateFiles()
                .ToList();

            ApplyLength = files.Count;
            ApplyProgress = 0;

            const int maxAttempts = 10;

            // Files are handled in ordinal name order from the staging folder.
            foreach (var file in files.OrderBy(x => x.Name))
            {

                // Cuts the name at its last ".bin" to find the target file in the install folder:
                // "game.dll.bin" becomes "game.dll". A name without ".bin" maps to the same name.
                var filePath = file.Name.LastIndexOf(".bin", StringComparison.Ordinal) switch
                {
                    -1 => "/Applications/The Miracle.app/Contents/MacOS/" + file.Name,
                    _ => "/Applications/The Miracle.app/Contents/MacOS/" +
                         file.Name[..file.Name.LastIndexOf(".bin", StringComparison.Ordinal)]
                };
                // Delta patching needs an existing target that is not a zip. Staged files whose
                // target is missing and which are not zips fall through both branches and do not
                // advance ApplyProgress.
                if (File.Exists(filePath) && new FileInfo(filePath).Extension != ".zip")
                {

                    // Read original (probably) patched file.

                    byte[] originalFile;
                    await using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                                     FileShare.Read))
                    {
                        originalFile = new byte[fileStream.Length];
                        await fileStream.ReadAsync(originalFile);
                    }

                    // Read patch file
                    byte[] patchFile;
                    await using (var fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
                    {
                        patchFile = new byte[fileStream.Length];
                        await fileStream.ReadAsync(patchFile);
                    }

                    var origHash = CalculateSha256(originalFile);

                    // The manifest hash describes the patched result, so a target that already
                    // matches it is skipped. This makes rerunning a partly applied patch harmless.
                    if (patchHash[file.Name] == origHash)
                    {
                        RecapText = _stringB
                            .AppendLine($"Skipping {file.Name[..file.Name.LastIndexOf(".bin", StringComparison.Ordinal)]}, già patchato.").ToString();
                        ApplyProgress++;
                        continue;
                    }
                        
                    RecapText = _stringB.Append($"Patcho {file.Name[..file.Name.LastIndexOf(".bin", StringComparison.Ordinal)]}").ToString();
                    await Task.Delay(10); // Needed to keep window open whilst patching to not lock patching.

                    var attempt = 1;
                    // Up to 10 attempts. Each attempt applies the delta again to the same
                    // in-memory original; a result whose hash differs from the manifest is not
                    // written.
                    while (attempt <= maxAttempts)
                    {
                        try
                        {
                            // Apply patch to file.
                            var outFile = Delta.Apply(originalFile, patchFile);
                            
                            // In case of corruption we check if patch succesfully patched the file to the patched hash.
                            var patchedHash = CalculateSha256(outFile);
                            // The file is overwritten only after its output hash matches, so a bad
                            // delta result never reaches disk.
                            if (patchHash[file.Name] == patchedHash)
                            {
                                // Save patched file
                                await using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                                {
                                    await fileStream.WriteAsync(outFile);
                                    RecapText = _stringB.Append("...done!\n").ToString();
                                    break;
                                }
                            }
                            
                            // Else let's try again!
                        
                            if (attempt == maxAttempts)
                            {
                                // All attempts failed.
                                RecapText = _stringB.AppendLine("...update fallito.\n").ToString();
                                // Reached when the 10th attempt's output still has the wrong hash;
                                // the staging folder is left as it is.
                                return false;
                            }
                        } // Error usually dealing with file not being rewritable
                        catch (IOException ex)
                        {
                            // Write or read errors are reported and retried until the last
                            // attempt, which fails the whole patch.
                            if (attempt != maxAttempts)
                            {
                                RecapText = _stringB.AppendLine($"Errore nel patchare: {ex.Message}. Ritento!").ToString();
                                _mainscroll.CaretIndex = _mainscroll.Text.Length;
                            }
                            else
                            {
                                RecapText = _stringB.AppendLine($"Errore nel patchare: {ex.Message}. Fallito!").ToString();
                                _mainscroll.CaretIndex = _mainscroll.Text.Length;
                                return false;
                            }
                        }
                        // Runs after a hash mismatch or an IOException; the successful write
                        // leaves the loop through the break above instead.
                        attempt++;
                    }

                    _mainscroll.CaretIndex = _mainscroll.Text.Length;
                    ApplyProgress++;
                } else
                if (file.Extension is ".zip" or ".zip\r")
                {
                    // Zips are extracted over the install folder, replacing existing files.
                    RecapText = _stringB.Append($"Estraggo {file.Name}").ToString();
                    ZipFile.ExtractToDirectory(PatchesPath + file.Name, "/Applications/The Miracle.app/Contents/MacOS/", overwriteFiles: true);
                    
                    RecapText = _stringB.Append("...done!\n").ToString();
                    _mainscroll.CaretIndex = _mainscroll.Text.Length;
                    ApplyProgress++;
                }
            }

            // Clears the staging folder only after every file has succeeded, so the next patch
            // starts with an empty staging folder.
            foreach (var file in new DirectoryInfo(PatchesPath).EnumerateFiles())
            {
                file.Delete();
            }    
            
            // Rewrites the second line by replacing the old version text with the new number, for
            // example 47 becomes 48, and rejoins the lines with '\n' so the other lines are kept.
            var currentVersionFile = (await File.ReadAllTextAsync("/Applications/The Miracle.app/Contents/MacOS/patchversion.txt")).Split('\n');
            currentVersionFile[1] = currentVersionFile[1].Replace(_clientVersion.ToString(), patch.ToString());
            
            await File.WriteAllTextAsync("/Applications/The Miracle.app/Contents/MacOS/patchversion.txt", string.Join('\n', currentVersionFile));
            // Keeps the in-memory version in step, so DownloadPatches skips this patch id and the
            // next Replace finds the right text.
            _clientVersion = patch;
            RecapText = _stringB.AppendLine().ToString();
            return true;
        }
        catch (Exception ex)
        {
            RecapText = _stringB.AppendLine($"Errore nel patchare: {ex.Message}. Stack trace: {ex.StackTrace}").ToString();
            _mainscroll.CaretIndex = _mainscroll.Text.Length;
            return false;
        }
    }

    /// <summary>
    /// Streams one file into the staging folder under `filename`, replacing any earlier copy, and
    /// reports bytes through DownloadProgress.
    /// </summary>
    private async Task DownloadFileAsync(HttpClient client, string filename, string url)
    {
        if (!Directory.Exists(PatchesPath))
            Directory.CreateDirectory(PatchesPath);
        
        // Reading only the headers first lets the body be copied in 2048-byte chunks instead of
        // being buffered whole.
        var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length the bar keeps its previous maximum, so the progress can exceed
        // it.
        if (response.Content.Headers.ContentLength.HasValue)
        {
            DownloadSize = response.Content.Headers.ContentLength.Value;
        }
        DownloadProgress = 0;

        await using var fs = new FileStream(PatchesPath + filename, FileMode.Create);
        await using var s = await response.Content.ReadAsStreamAsync();
        var buffer = new byte[2048];
        int count;

        while ((count = await s.ReadAsync(buffer)) > 0)
        {
            fs.Write(buffer, 0, count);
            DownloadProgress += count;
        }
    }
    
    /// <summary>
    /// Returns the second line of patchversion.txt split on spaces. Any read failure returns three
    /// "Errore" tokens, which make the caller's int.TryParse fail.
    /// </summary>
    private static string[] ClientPatchVersion()
    {
        try
        {
            // First line will be the version of the binaries.
            // Second line will be the version you are currently have
            // Structure = 'version value'
            
            var versions = File.ReadAllLines("/Applications/The Miracle.app/Contents/MacOS/patchversion.txt");
            return versions[1].Split(' ');
        }
        catch
        {
            return new []{"Errore","Errore","Errore"};
        }
    }
    
    /// <summary>
    /// Blocks on .Result until the SOAP reply arrives and returns the service's patches for this
    /// client version. Service and network errors propagate to VersionCheck.
    /// </summary>
    private static List<Patch> CheckPatchDelta(int clientVersion)
    {
        var client =
            new PatchServiceSoapClient(
                Endpoint, $"{UpdatesUrl}/webservice/PatchService.asmx");
        return client.PatchDeltaAsync(clientVersion).Result.Body.PatchDeltaResult.ToList();
    }

    /// <summary>
    /// Reads patches.txt in the given folder. Its entries are separated by ';'. The first entry is
    /// the minimum updater version and each later entry is "name,hash". For example
    /// "1.2.0;a.bin,ab12;b.zip,cd34" gives 1.2.0 and two map entries.
    /// </summary>
    private async Task<(Version?, Dictionary<string, string>?)> PatchFiles(string dirpath)
    {
        try
        {
            using HttpClient client = new();
            var data = await client.GetStringAsync(dirpath + "/patches.txt");
            var entries = data.Split(';');
            var version = new Version(entries[0]);
            // Entries without exactly two fields are dropped, and so are names that would resolve
            // outside the staging folder. A duplicate name makes ToDictionary throw, which returns
            // nulls through the catch.
            var patches = entries[1..]
                .Select(patchPair => patchPair.Split(','))
                .Where(patchData => patchData.Length == 2)
                .Where(patchData => IsInPatchesPath(patchData[0]))
                .ToDictionary(patchData => patchData[0], patchData => patchData[1]);
            
            return (version, patches);
        }
        catch
        {
            // Any failure here (HTTP, an unparsable version, a duplicate) becomes (null, null),
            // which DownloadPatches treats as a stop.
            RecapText = _stringB.AppendLine("Errore nella lista delle patch. Contattare Orsino!").ToString();
            _mainscroll.CaretIndex = _mainscroll.Text.Length;
            return (null, null);
        }
        
    }

    /// <summary>
    /// Accepts only names whose full path lies strictly inside the staging folder. "../x" and ""
    /// are rejected, and because basePath ends in a separator, a sibling such as "tmpatchesX/f"
    /// fails the prefix test.
    /// </summary>
    private static bool IsInPatchesPath(string filename)
    {
        var basePath = Path.GetFullPath(PatchesPath);
        var fullPath = Path.GetFullPath(Path.Combine(basePath, filename));
        return fullPath.Length > basePath.Length &&
               fullPath.StartsWith(basePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// A self-update counts as pending when "WELDAZO Updater2.dll" sits beside the running
    /// executable; false when the path or the folder can't be found.
    /// </summary>
    private static bool NeedsUpdate()
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(exePath))
            return false;

        var directory = Path.GetDirectoryName(exePath);
        if (string.IsNullOrEmpty(directory))
            return false;

        // Define the paths for the new files
        var newExePath = Path.Combine(directory, "WELDAZO Updater2.dll");
        // Only checks that the file exists; its version or content is not read.
        return File.Exists(newExePath);
    }
    
    // To properly update the application, portions of this needs to be run in a new process
    private static bool UpdateApplication()
    {
        // There's no good way to update a net core single file at runtime, 
        // need to run this function in a new process and exit this process
        // after it starts, so the updater file will not be locked.

        try
        {

            // Get the directory of the current executable
            // 1st Argument
            // "/Applications/The Miracle.app/Contents/MacOS/WELDAZO Updater" 
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath))
                return false;

            var directory = Path.GetDirectoryName(exePath);
            if (string.IsNullOrEmpty(directory))
                return false;

            // Define the paths for the new files
            var newExePath = Path.Combine(directory, "WELDAZO Updater2.dll");
            var selfUpdater = Path.Combine(directory, "WELDAZO Self-Updater");

            // Pass both the current and new executable paths as arguments
            _selfupdateargs = $"\"{directory}/WELDAZO Updater\" \"{newExePath}\"";
            
            // HardCoded fallbacks
            _selfupdateargs = $"\"/Applications/The Miracle.app/Contents/MacOS/WELDAZO Updater\" \"/Applications/The Miracle.app/Contents/MacOS/WELDAZO Updater2.dll\"";

            // True means _selfupdateargs is ready for the launch in ButtonClicked.
            return true;
        }
        catch (Exception e)
        {
            // Appends the error to a log file without awaiting the write; the false result makes
            // ButtonClicked report the failure.
            File.AppendAllTextAsync("/Applications/The Miracle.app/Contents/MacOS/Logs/SelfUpdater.txt","Errore Self-Updater: "+e.Message+Environment.NewLine);
            return false;
        }
    }
}

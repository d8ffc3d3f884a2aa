// Stand-in for what Windows' MAUI platform gives the app (the Windows head is not on this
// machine): the Essentials services the app calls, each doing its work on this machine, and the
// dispatcher. Preferences live in a JSON file in the data folder; there is no internet, no camera
// and no file dialog here, so those calls refuse or pick nothing.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace BeltaZo.Hote;

/// <summary>Preferences kept in a JSON file, so they last between starts.</summary>
public sealed class PreferencesFichier(string fichier) : IPreferences
{
    private readonly object _verrou = new();
    private readonly JsonObject _valeurs = File.Exists(fichier)
        ? JsonNode.Parse(File.ReadAllText(fichier))?.AsObject() ?? new JsonObject()
        : new JsonObject();

    private static string Cle(string key, string? sharedName) => $"{sharedName}|{key}";

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_verrou) return _valeurs.ContainsKey(Cle(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_verrou) { _valeurs.Remove(Cle(key, sharedName)); Enregistrer(); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_verrou)
        {
            foreach (var cle in _valeurs.Select(p => p.Key).Where(k => k.StartsWith($"{sharedName}|")).ToList())
                _valeurs.Remove(cle);
            Enregistrer();
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_verrou) { _valeurs[Cle(key, sharedName)] = JsonSerializer.SerializeToNode(value); Enregistrer(); }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_verrou)
        {
            return _valeurs.TryGetPropertyValue(Cle(key, sharedName), out var valeur) && valeur is not null
                ? valeur.Deserialize<T>() ?? defaultValue
                : defaultValue;
        }
    }

    private void Enregistrer() => File.WriteAllText(fichier, _valeurs.ToJsonString());
}

/// <summary>The data folder stands for the app's folders.</summary>
public sealed class SystemeFichiers(string dossier) : IFileSystem
{
    public string AppDataDirectory => dossier;
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dossier, "cache")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>A desktop, as Windows reports it.</summary>
public sealed class Appareil : IDeviceInfo
{
    public string Model => "PC";
    public string Manufacturer => Environment.OSVersion.Platform.ToString();
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

/// <summary>This machine reaches no internet, so the app's online calls refuse by themselves.</summary>
public sealed class Reseau : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [];
    public NetworkAccess NetworkAccess => NetworkAccess.None;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

public sealed class InfosApplication : IAppInfo
{
    public string PackageName => "com.beltazo.app";
    public string Name => "BeltaZo";
    public string VersionString => Version.ToString();
    public Version Version => typeof(App).Assembly.GetName().Version ?? new Version(1, 0);
    public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);
    public void ShowSettingsUI() => Console.WriteLine("[Paramètres système] rien à ouvrir ici");
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// <summary>No camera here, and the file dialog has no one to pick a photo: it picks nothing.</summary>
public sealed class SelecteurPhotos : IMediaPicker
{
    public bool IsCaptureSupported => false;
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();
}

/// <summary>Keeps the copied text.</summary>
public sealed class PressePapiers : IClipboard
{
    private string? _texte;
    public bool HasText => !string.IsNullOrEmpty(_texte);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task SetTextAsync(string? text) { _texte = text; ClipboardContentChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
    public Task<string?> GetTextAsync() => Task.FromResult(_texte);
}

/// <summary>Prints the address it would open, and keeps it.</summary>
public sealed class Navigateur : IBrowser
{
    public List<Uri> Ouverts { get; } = [];
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        Ouverts.Add(uri);
        Console.WriteLine($"[Navigateur] {uri}");
        return Task.FromResult(true);
    }
}

/// <summary>Prints what it would share, and keeps it.</summary>
public sealed class Partage : IShare
{
    public List<ShareTextRequest> Textes { get; } = [];
    public Task RequestAsync(ShareTextRequest request)
    {
        Textes.Add(request);
        Console.WriteLine($"[Partage] {request.Title} : {request.Text} {request.Uri}");
        return Task.CompletedTask;
    }
    public Task RequestAsync(ShareFileRequest request) { Console.WriteLine($"[Partage] {request.File?.FullPath}"); return Task.CompletedTask; }
    public Task RequestAsync(ShareMultipleFilesRequest request) { Console.WriteLine($"[Partage] {request.Files?.Count} fichier(s)"); return Task.CompletedTask; }
}

/// <summary>
/// One thread plays the UI thread: work is run where it is asked for. Timers are real and each
/// tick is handed to the dispatcher; they are kept so a caller can see them.
/// </summary>
public sealed class Repartiteur : IDispatcher, IDispatcherProvider
{
    public List<Minuterie> Minuteries { get; } = [];
    public IDispatcher GetForCurrentThread() => this;
    public bool IsDispatchRequired => false;
    public bool Dispatch(Action action) { action(); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => action());
        return true;
    }
    public IDispatcherTimer CreateTimer()
    {
        var minuterie = new Minuterie();
        lock (Minuteries) Minuteries.Add(minuterie);
        return minuterie;
    }
}

public sealed class Minuterie : IDispatcherTimer
{
    private Timer? _timer;
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer is not null;
    public event EventHandler? Tick;

    public void Start()
    {
        _timer ??= new Timer(_ => Declencher(), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>One tick, as when the interval has passed.</summary>
    public void Declencher()
    {
        if (!IsRepeating) Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Puts each stand-in where MAUI's static entry points look for it.</summary>
public static class Plateforme
{
    public static Repartiteur Repartiteur { get; } = new();
    public static Navigateur Navigateur { get; } = new();
    public static Partage Partage { get; } = new();
    public static PressePapiers PressePapiers { get; } = new();

    public static void Installer(string dossierDonnees)
    {
        Directory.CreateDirectory(dossierDonnees);
        // Users' Windows is French: amounts are typed and shown the French way.
        var fr = CultureInfo.GetCultureInfo("fr-FR");
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = fr;
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = fr;

        Definir(typeof(Preferences), "SetDefault", new PreferencesFichier(Path.Combine(dossierDonnees, "preferences.json")));
        Definir(typeof(FileSystem), "SetCurrent", new SystemeFichiers(dossierDonnees));
        Definir(typeof(DeviceInfo), "SetCurrent", new Appareil());
        Definir(typeof(Connectivity), "SetCurrent", new Reseau());
        Definir(typeof(AppInfo), "SetCurrent", new InfosApplication());
        Definir(typeof(MediaPicker), "SetDefault", new SelecteurPhotos());
        Definir(typeof(Clipboard), "SetDefault", PressePapiers);
        Definir(typeof(Browser), "SetDefault", Navigateur);
        Definir(typeof(Share), "SetDefault", Partage);
        DispatcherProvider.SetCurrent(Repartiteur);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(a => a())]);
    }

    private static void Definir(Type type, string methode, object implementation)
        => type.GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);
}

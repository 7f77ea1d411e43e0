using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using ReadCI.Core;

[assembly: AvaloniaTestApplication(typeof(ReadCI.Tests.TestEnv))]
// The tests share environment variables (the card folder, CUPS), the settings folder and the
// single UI thread.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ReadCI.Tests;

/// <summary>
/// The machine the tests run on: a settings folder of their own, the card stand-in's tools, a
/// local update server and a file picker that answers with the file a test chose.
/// </summary>
public static class TestEnv
{
    public static readonly string Root = FindRoot();
    public static readonly string Home = Directory.CreateTempSubdirectory("readci-tests-").FullName;
    public static readonly string SampleCard = Path.Combine(Root, "stubs", "card", "sample");
    public static readonly UpdateServer Server = new();

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "config")).FullName);
        Environment.SetEnvironmentVariable("READCI_LOG_DIR", Path.Combine(Home, "logs"));
        Environment.SetEnvironmentVariable("READCI_CARD", SampleCard);
        NativeCardReader.ToolsDirectory = Path.Combine(Root, "stubs", "card");
        new AppSettings { UpdateUrl = Server.Url }.Save();
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ReadCI.Gui.App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .With<IStorageProviderFactory>(new Picker());

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "ReadCI.sln")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("readci-").FullName;

    /// <summary>A card folder for the card stand-in: the sample card with these flags and without these files.</summary>
    public static string Card(string[]? flags = null, string[]? without = null, string? atr = null)
    {
        var dir = TempDir();
        foreach (var f in Directory.GetFiles(SampleCard))
            if (without == null || !without.Contains(Path.GetFileName(f)))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        foreach (var flag in flags ?? [])
            File.WriteAllText(Path.Combine(dir, flag), "");
        if (atr != null) File.WriteAllText(Path.Combine(dir, "atr"), atr);
        return dir;
    }

    public static void UseCard(string folder) => Environment.SetEnvironmentVariable("READCI_CARD", folder);

    /// <summary>Lets the UI thread run until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(50);
        }
    }

    public static void Click(Button button) =>
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    public static T Find<T>(Control root, string name) where T : Control =>
        root.FindControl<T>(name) ?? throw new InvalidOperationException(name);
}

/// <summary>Files served on 127.0.0.1 as the update server serves them; a test puts what it needs.</summary>
public sealed class UpdateServer
{
    readonly HttpListener _listener = new();
    public Dictionary<string, byte[]> Files { get; } = new();
    public string Url { get; }

    public UpdateServer()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            var context = await _listener.GetContextAsync();
            byte[]? body;
            lock (Files) Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out body);
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Put(string name, byte[] body) { lock (Files) Files[name] = body; }

    public void Put(string name, string body) => Put(name, System.Text.Encoding.UTF8.GetBytes(body));

    public void Clear() { lock (Files) Files.Clear(); }
}

/// <summary>
/// The file picker's answer: the files a test puts in Next. Avalonia lets no user code implement
/// its storage interfaces, so these are runtime proxies.
/// </summary>
public sealed class Picker : IStorageProviderFactory
{
    public static string[] Next { get; set; } = [];

    public IStorageProvider CreateProvider(TopLevel topLevel) => DispatchProxy.Create<IStorageProvider, Provider>();

    public class Provider : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_CanOpen" or "get_CanSave" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Next.Select(LocalFile.Of).ToList()),
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(LocalFile.Of(Next[0])),
            _ => throw new NotSupportedException(method.Name),
        };
    }

    public class LocalFile : DispatchProxy
    {
        string _path = "";

        public static IStorageFile Of(string path)
        {
            var file = Create<IStorageFile, LocalFile>();
            ((LocalFile)(object)file)._path = path;
            return file;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_Name" => Path.GetFileName(_path),
            "get_Path" => new Uri(_path),
            "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(_path)),
            "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(_path)),
            "Dispose" => null,
            _ => throw new NotSupportedException(method.Name),
        };
    }
}

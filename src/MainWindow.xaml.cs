/*
 * Hosts the web UI in WebView2 and bridges it to the native player. Once the window loads,
 * InitWebAsync injects a NativeBridge object into every page and sends all requests under the
 * local origin to OnWebResourceRequested, which serves files from the web folder or relays /proxy
 * fetches through a shared HttpClient. A NativeBridge.play call arrives in OnWebMessage, and
 * OpenPlayer shows a modal PlayerWindow and reports its result back to the page. F11 or Alt+Enter
 * toggles borderless fullscreen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace PlayerIV;

public partial class MainWindow : Window
{
    public const string UserAgent =
        "PlayerIV/1.0 (Windows) LibVLC";

    /// <summary>
    /// Every request under this origin is answered in-process by OnWebResourceRequested, both
    /// static files and /proxy.
    /// </summary>
    private const string Origin = "http://appassets.local";
    /// <summary>
    /// One client for all proxy fetches: up to 8 redirects, any supported decompression, a
    /// 90-second timeout and the UserAgent header.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    private readonly string webDir = Path.Combine(AppContext.BaseDirectory, "web");
    private WindowState savedState;
    private WindowStyle savedStyle;

    private static readonly Dictionary<string, string> Mime = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html", [".js"] = "text/javascript", [".css"] = "text/css",
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".svg"] = "image/svg+xml",
        [".json"] = "application/json", [".ico"] = "image/x-icon",
    };

    public MainWindow()
    {
        InitializeComponent();
        WindowState = WindowState.Maximized;
        PreviewKeyDown += (s, e) =>
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+Enter is only seen through SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.F11 || (key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Alt))
            {
                ToggleFullscreen();
                e.Handled = true;
            }
        };
        Loaded += async (s, e) => await InitWebAsync();
    }

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 8,
            AutomaticDecompression = DecompressionMethods.All,
        });
        http.Timeout = TimeSpan.FromSeconds(90);
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return http;
    }

    private async Task InitWebAsync()
    {
        var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlayerIV");
        var env = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
        await Web.EnsureCoreWebView2Async(env);
        Web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(10, 14, 22);
        var core = Web.CoreWebView2;
        var s = core.Settings;
        s.AreDefaultContextMenusEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;

        // Added before Navigate so the bridge exists for index.html's first script. Device id and
        // info are computed once and embedded as JSON string literals, so deviceInfo returns JSON
        // text, not an object.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.NativeBridge = { " +
            "deviceId: function () { return " + JsonSerializer.Serialize(DeviceId()) + "; }, " +
            "deviceInfo: function () { return " + JsonSerializer.Serialize(DeviceInfo()) + "; }, " +
            "play: function (json) { window.chrome.webview.postMessage(" +
            "JSON.stringify({ cmd: 'play', data: json })); }, " +
            "exit: function () { window.chrome.webview.postMessage(" +
            "JSON.stringify({ cmd: 'exit' })); } };");

        // Serve the app and the proxy from http://appassets.local
        core.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnWebResourceRequested;
        core.WebMessageReceived += OnWebMessage;
        core.Navigate(Origin + "/index.html");
    }

    private async void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var uri = new Uri(e.Request.Uri);
        var env = Web.CoreWebView2.Environment;

        if (uri.AbsolutePath == "/proxy")
        {
            // The deferral makes WebView2 wait for e.Response across this async void handler's
            // awaits; the finally block releases it on every path.
            var deferral = e.GetDeferral();
            try
            {
                // When u is absent, the empty target makes GetAsync throw, and the request ends as
                // a 502 carrying the exception message.
                var target = System.Web.HttpUtility.ParseQueryString(uri.Query)["u"] ?? "";
                using var resp = await Http.GetAsync(target);
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                // Upstream status and body pass through, error statuses included, but the content
                // type is always reported as JSON.
                e.Response = env.CreateWebResourceResponse(
                    new MemoryStream(bytes), (int)resp.StatusCode,
                    string.IsNullOrEmpty(resp.ReasonPhrase) ? "OK" : resp.ReasonPhrase,
                    "Content-Type: application/json; charset=utf-8\nAccess-Control-Allow-Origin: " + Origin + "\nCache-Control: no-store");
            }
            catch (Exception ex)
            {
                e.Response = env.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(ex.Message)), 502, "Bad Gateway", "Content-Type: text/plain");
            }
            finally { deferral.Complete(); }
            return;
        }

        // For example, /css/app.css maps to css\app.css under webDir. GetFullPath resolves any ..
        // segments first, and only paths still starting with webDir that name an existing file are
        // served; others get an empty 404.
        var rel = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        var file = Path.GetFullPath(Path.Combine(webDir, rel));
        if (!file.StartsWith(webDir, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
        {
            e.Response = env.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "");
            return;
        }
        Mime.TryGetValue(Path.GetExtension(file), out var mime);
        e.Response = env.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(file)), 200, "OK",
            $"Content-Type: {mime ?? "application/octet-stream"}\nCache-Control: no-cache");
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages are the JSON built by NativeBridge: exit closes the window, play passes its
        // data string on, and other commands are ignored.
        using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
        var cmd = doc.RootElement.GetProperty("cmd").GetString();
        if (cmd == "exit") { Close(); return; }
        if (cmd == "play")
        {
            var payload = doc.RootElement.GetProperty("data").GetString()!;
            // BeginInvoke lets this handler return before ShowDialog's modal loop starts.
            Dispatcher.BeginInvoke(() => OpenPlayer(payload));
        }
    }

    private void OpenPlayer(string payload)
    {
        var player = new PlayerWindow(payload) { Owner = this };
        player.ShowDialog();
        var r = player.Result;
        var evt = JsonSerializer.Serialize(new
        {
            @event = "closed",
            positionMs = r.PositionMs,
            durationMs = r.DurationMs,
            index = r.Index,
            completed = r.Completed,
        });
        Activate();
        Web.Focus();
        // evt is serialized again to become a JavaScript string literal, so __onNativePlayerEvent
        // receives JSON text; the call is skipped when the page defines no handler.
        _ = Web.CoreWebView2.ExecuteScriptAsync(
            "window.__onNativePlayerEvent && window.__onNativePlayerEvent(" +
            JsonSerializer.Serialize(evt) + ")");
    }

    // ---- device identity (SHA-256-derived PC ID, no login) ------------------
    private static string DeviceId()
    {
        // MachineGuid is read from the 64-bit registry view; if it can't be read, machine and user
        // names are used instead, so the id then differs per user.
        string? guid = null;
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string;
        }
        catch { }
        guid ??= Environment.MachineName + "|" + Environment.UserName;
        var mac = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("playeriv:" + guid));
        // Only six hash bytes are used. Clearing the low two bits of the first byte and setting
        // bit 1 gives a locally administered unicast MAC form, for example 0xFF becomes 0xFE.
        mac[0] = (byte)((mac[0] & 0xFC) | 0x02);
        return string.Join(":", mac[..6].Select(b => b.ToString("X2")));
    }

    private static string DeviceInfo()
    {
        var model = "";
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            // Missing values leave blanks that Trim removes; if the read fails, only the machine
            // name is reported.
            model = $"{k?.GetValue("SystemManufacturer")} {k?.GetValue("SystemProductName")}".Trim();
        }
        catch { }
        int build = Environment.OSVersion.Version.Build;
        // Builds from 22000 up are labeled Windows 11, so build 22631 gives "Windows 11 (build
        // 22631)".
        var os = (build >= 22000 ? "Windows 11" : "Windows 10") + " (build " + build + ")";
        return JsonSerializer.Serialize(new { model = Environment.MachineName + (model.Length > 0 ? " - " + model : ""), os });
    }

    private void ToggleFullscreen()
    {
        if (WindowStyle == WindowStyle.None)
        {
            WindowStyle = savedStyle;
            WindowState = savedState;
            return;
        }
        savedStyle = WindowStyle; savedState = WindowState;
        // Passing through Normal forces a fresh maximize under the borderless style, even when the
        // window was already maximized.
        WindowStyle = WindowStyle.None; WindowState = WindowState.Normal;
        WindowState = WindowState.Maximized;
    }

}

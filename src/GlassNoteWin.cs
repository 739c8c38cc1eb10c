/*
 * Hosts a browser-based user interface inside a WPF window using WebView2, and saves files that
 * the page asks to save. Main starts the application with Win, and the window's Loaded event runs
 * Init. Init creates a WebView2 environment with a per-user data folder, maps the local "web"
 * folder to a virtual host, wires the event handlers and then navigates to the start page. OnMsg
 * decodes "save" messages from the page and writes the bytes wherever the user picks in a save
 * dialog.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GlassNoteApp;

internal static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main() => new Application().Run(new Win());
}

internal sealed class Win : Window
{
    readonly WebView2 wv = new();

    public Win()
    {
        Title = "GlassNote  v2.0.0";
        Width = 1360; Height = 860; MinWidth = 900; MinHeight = 600;
        Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(8, 16, 31));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        try
        {
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri("pack://application:,,,/icon.ico"));
        }
        catch { }
        Content = wv;
        // Init is awaited inside the handler, so its exceptions are caught by Init's own try block
        // rather than escaping the event.
        Loaded += async (_, _) => await Init();
    }

    async Task Init()
    {
        try
        {
            string udf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "GlassNote", "WebView");
            // The user data folder sits under LocalAppData; a missing runtime makes this throw,
            // which leads to the message box below.
            var env = await CoreWebView2Environment.CreateAsync(null, udf);
            await wv.EnsureCoreWebView2Async(env);

            string web = Path.Combine(AppContext.BaseDirectory, "web");
            wv.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "glassnote.local", web, CoreWebView2HostResourceAccessKind.Allow);

            wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            wv.CoreWebView2.Settings.IsStatusBarEnabled = false;

            // Links that would open a new window are cancelled and handed to the system's default
            // handler; launch failures are ignored.
            wv.CoreWebView2.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri)
                    { UseShellExecute = true });
                }
                catch { }
            };

            wv.CoreWebView2.WebMessageReceived += OnMsg;
            // The source is set last, so the handlers are already attached when navigation starts.
            wv.Source = new Uri("https://glassnote.local/index.html");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "GlassNote needs the Microsoft Edge WebView2 Runtime.\n" +
                "Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703 and start GlassNote again.\n\n" +
                ex.Message, "GlassNote", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }
    }

    void OnMsg(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // WebView2 may send small messages as JSON objects or wrap strings.
            using var doc = JsonDocument.Parse(
                e.WebMessageAsJson != null && e.WebMessageAsJson.Length > 0 && e.WebMessageAsJson.StartsWith("\"")
                ? JsonSerializer.Deserialize<string>(e.WebMessageAsJson)!
                : e.WebMessageAsJson!);
            var r = doc.RootElement;
            // Messages whose "t" is not "save" are ignored; a missing property throws and is
            // reported as a save error.
            if (r.GetProperty("t").GetString() != "save") return;

            string name = r.GetProperty("name").GetString() ?? "glassnote-file.png";
            string dataUrl = r.GetProperty("data").GetString() ?? "";
            // For "data:image/png;base64,AAAA" the comma is at index 21, so decoding starts at 22;
            // with no comma, i is 0 and the whole string is decoded.
            int i = dataUrl.IndexOf(',') + 1;
            byte[] bytes = Convert.FromBase64String(dataUrl[i..]);
            // "note.PNG" gives "png", so the filter becomes "PNG file|*.png|All files|*.*".
            string ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = name,
                Filter   = $"{ext.ToUpper()} file|*.{ext}|All files|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
            };
            // ShowDialog returns a nullable bool, and only true writes the file; cancelling does
            // nothing.
            if (dlg.ShowDialog(this) == true)
                File.WriteAllBytes(dlg.FileName, bytes);
        }
        catch (Exception ex)
        {
            // Parse, decode, dialog and write failures all end up in this one message box.
            MessageBox.Show("Could not save: " + ex.Message, "GlassNote");
        }
    }
}

/*
 * Hosts a local web editor in a WPF window through WebView2 and saves its exports with a native
 * dialog. Main runs one Win window, whose Loaded handler calls Init to create the WebView2
 * environment, map a virtual host onto the web folder beside the executable and navigate there.
 * Pages then post JSON messages to OnMsg, which handles only save requests by decoding a base64
 * data URL and writing the bytes where the user chooses.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

// Normevo — native Windows desktop app.
// A small native shell hosts the Normevo editor in a WebView2 control and provides
// native features the browser can't: Save dialog (save anywhere) and an app title/icon.

namespace ValdaNix;

internal static class Program
{
    /// <summary>
    /// WPF requires its UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        var app = new Application();
        app.Run(new Win());
    }
}

internal sealed class Win : Window
{
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 wv = new();

    public Win()
    {
        Title = "Normevo Design Studio  v1.1.0";
        Width = 1360;
        Height = 860;
        MinWidth = 900;
        MinHeight = 600;
        Background = new SolidColorBrush(Color.FromRgb(23, 20, 42));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A missing or unreadable icon resource is ignored so the window still opens.
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/icon.ico")); } catch { }
        Content = wv;
        Loaded += async (_, _) => await Init();
    }

    private async Task Init()
    {
        try
        {
            // Data stays local: WebView2 profile under the user's LocalAppData.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Normevo", "WebView");
            // Passing null selects the installed runtime, so a missing runtime throws here and
            // reaches the catch below.
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await wv.EnsureCoreWebView2Async(env);

            // Serve the editor from the app folder.
            string web = Path.Combine(AppContext.BaseDirectory, "web");
            wv.CoreWebView2.SetVirtualHostNameToFolderMapping("normevo.local", web, CoreWebView2HostResourceAccessKind.Allow);
            wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Links that would open a new window are cancelled and handed to the shell's default
            // handler instead, and failures are ignored.
            wv.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { } };
            wv.CoreWebView2.WebMessageReceived += OnMsg;

            wv.Source = new Uri("https://normevo.local/index.html");
        }
        catch (Exception ex)
        {
            // Any setup failure is reported as a missing runtime, with the exception text
            // appended.
            MessageBox.Show(
                "Normevo needs the Microsoft Edge WebView2 Runtime.\nInstall it from https://go.microsoft.com/fwlink/p/?LinkId=2124703 and start Normevo again.\n\n" + ex.Message,
                "Normevo", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }
    }

    private void OnMsg(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // A string posted by the page arrives as a quoted JSON literal, so it is unwrapped and
            // its contents parsed; a posted object is parsed as is.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson is { Length: > 0 } json && json.StartsWith("\"")
                ? JsonSerializer.Deserialize<string>(json)!
                : e.WebMessageAsJson);
            var root = doc.RootElement;
            // A missing property throws and surfaces as the save error below.
            if (root.GetProperty("t").GetString() != "save") return;
            string name = root.GetProperty("name").GetString() ?? "normevo-design.png";
            string data = root.GetProperty("data").GetString() ?? "";
            // For "data:image/png;base64,AAAA" the comma is at index 21, so decoding starts at 22;
            // with no comma, -1 + 1 gives 0 and the whole string is decoded.
            int comma = data.IndexOf(',') + 1;
            byte[] bytes = Convert.FromBase64String(data[comma..]);
            // "Logo.PNG" gives "png", making the filter "PNG file|*.png|All files|*.*".
            string ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            var dlg = new SaveFileDialog
            {
                FileName = name,
                Filter = ext.ToUpper() + " file|*." + ext + "|All files|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
            };
            // Cancelling returns false or null, so nothing is written.
            if (dlg.ShowDialog(this) == true) File.WriteAllBytes(dlg.FileName, bytes);
        }
        catch (Exception ex) { MessageBox.Show("Could not save: " + ex.Message, "Normevo"); }
    }
}

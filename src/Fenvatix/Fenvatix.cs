/*
 * Hosts a borderless-capable window whose WebBrowser shows a page from a local HTTP server on port
 * 8081, and exposes this form's public methods to that page's scripts through ObjectForScripting.
 * Script calls go to Melsalio helpers for files, printing, ports, networks and shell actions, or
 * to Gateway for payment requests. File paths given by the page are resolved under fixed
 * directories and checked with IsInside first. Results pushed from Melsalio come back through
 * Callback, which runs a named page function on the UI thread. Closing asks for confirmation,
 * disconnects the modem and tells the local server to exit.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Net;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Management;

using Gateway;
using Fenvatix.Properties;

namespace Fenvatix
{
  /// <summary>
  /// COM visibility is required for the WebBrowser to expose this instance to page script as
  /// window.external.
  /// </summary>
  [ComVisible (true)]
  public class Fenvatix : Form, Melsalio.Callback
  {
    /// <summary>
    /// Executable directory with forward slashes, so that the "/data", "/console.log" and "/nabo"
    /// concatenations below form consistent paths.
    /// </summary>
    private string root;
    private Uri uri;
    /// <summary>
    /// Target state that Fullscreen() applies; set or toggled by the context menu, the page and
    /// new-window events.
    /// </summary>
    private bool fullscreen;
    private IContainer components;
    private WebBrowser pos;

    public Fenvatix (string[] args) {
      InitializeComponent();
      // Both values are written to the current-user hive; any failure is ignored so startup
      // continues.
      try {
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Zoom\\")
          .SetValue("ZoomDisabled", 1, Microsoft.Win32.RegistryValueKind.DWord);
        // 1201, unsafe ActiveX controls in the local machine zone, at Windows' default: Prompt.
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Zones\\0\\")
          .SetValue("1201", 1, Microsoft.Win32.RegistryValueKind.DWord);
      } catch (Exception) {}

      // The first argument picks a window icon; any other or missing argument keeps the icon
      // loaded in InitializeComponent.
      if (args != null && args.Length > 0) {
        if (args[0].Equals("altatec")) {
          Icon = Properties.Resources.altatec_256_ico;
        }
        else if (args[0].Equals("lorrelor")) {
          Icon = Properties.Resources.lorrelor_256_ico;
        }
        else if (args[0].Equals("venetian")) {
          Icon = Properties.Resources.venetian_256_ico;
        }
      }

      // Set before the page is loaded so its scripts can call the public methods from the start.
      pos.ObjectForScripting = this;
      // An empty strip replaces the browser's own menu, which InitializeComponent disables; its
      // items are rebuilt on each Opening.
      pos.ContextMenuStrip = new ContextMenuStrip();
      pos.ContextMenuStrip.Opening += OnMenuPopup;

      string page = "cigno";
      root = Path.GetDirectoryName(Application.ExecutablePath).Replace('\\', '/');
      try {
        // FileMode.Create truncates the log on every launch, and AutoFlush writes each line at
        // once; if the file cannot be opened, Console keeps its default output.
        Console.SetOut(new StreamWriter(new FileStream(root + "/console.log", FileMode.Create, FileAccess.Write)) {
          AutoFlush = true
        });
      }
      catch (Exception) {
      }
      // Gateway statics must be set before the page can send requests; Pax.root is root/data, so
      // Pax's signature folder is root/data/sigs, the same folder melsalio_print hands to the
      // printer.
      Gateway.Log.root = root;
      Gateway.Pax.root = root + "/data";
      uri = new Uri("http://localhost:8081/" + page + ".html");
      pos.Url = uri;
    }

    private void OnShown (object sender, EventArgs e) {
      if (Settings.Default.Modem) {
        Melsalio.Modem.Connect(this, "AUTO");
      }
    }
    private void OnFormClosing (object sender, FormClosingEventArgs e) {
      // Answering No cancels the close and skips the teardown; Application.Exit raises this event
      // too, so menu and script exits also ask.
      if (MessageBox.Show("Are you sure you want to Exit?", "Confirm Exit", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) { 
        e.Cancel = true;
        return;
      }
      Melsalio.Modem.Disconnect();
      try {
        // Tells the local page server to exit; errors, including a server that is already down,
        // are ignored.
        WebRequest req = WebRequest.Create("http://localhost:8081/nabo?op=exit");
        req.GetResponse();
      }
      catch (Exception) {
      }
    }
    /// <summary>
    /// Leaving fullscreen also clears TopMost, so another window can appear above this form.
    /// </summary>
    private void OnNewWindow (object sender, CancelEventArgs e) {
      fullscreen = false;
      Fullscreen();
    }
    private void OnMenuPopup (object sender, CancelEventArgs e) {
      // Clearing first keeps items from piling up, since this runs every time the menu opens.
      pos.ContextMenuStrip.Items.Clear();
      pos.ContextMenuStrip.Items.Add(new ToolStripMenuItem("Fullscreen", null, OnMenuClick, "fullscreen"));
      pos.ContextMenuStrip.Items.Add(new ToolStripMenuItem("Minimize", null, OnMenuClick, "minimize"));
      pos.ContextMenuStrip.Items.Add(new ToolStripMenuItem("Reload", null, OnMenuClick, "reload"));
      pos.ContextMenuStrip.Items.Add(new ToolStripMenuItem("Exit", null, OnMenuClick, "exit"));
    }
    private void OnMenuClick (object sender, EventArgs e) {
      ToolStripMenuItem item = sender as ToolStripMenuItem;
      // Matches on the item Name, the fourth constructor argument in OnMenuPopup.
      if (item.Name.Equals("fullscreen")) {
        fullscreen = !fullscreen;
        Fullscreen();
      }
      else if (item.Name.Equals("minimize")) {
        WindowState = FormWindowState.Minimized;
      }
      else if (item.Name.Equals("reload")) {
        pos.Refresh(WebBrowserRefreshOption.Completely);
      }
      else if (item.Name.Equals("exit")) {
        Application.Exit();
      }
    }
    /// <summary>
    /// true makes the form topmost, borderless and maximized; false restores a sizable, normal
    /// window.
    /// </summary>
    private void Fullscreen () {
      TopMost = fullscreen;
      FormBorderStyle = fullscreen ? FormBorderStyle.None : FormBorderStyle.Sizable;
      WindowState = fullscreen ? FormWindowState.Maximized : FormWindowState.Normal;
    }

    /// <summary>
    /// file is relative to root/data; a path that resolves outside it returns false without
    /// writing.
    /// </summary>
    public bool melsalio_filer_write (string file, string text) {
      if (!IsInside(root + "/data/", file)) {
        return false;
      }
      return Melsalio.Filer.Write(root + "/data/" + file, text);
    }
    public string melsalio_filer_read (string file) {
      // A path outside root/data returns null instead of reading.
      if (!IsInside(root + "/data/", file)) {
        return null;
      }
      return Melsalio.Filer.Read(root + "/data/" + file);
    }
    public string melsalio_filer_select (string type) {
      return Melsalio.Filer.Select(type);
    }
    public bool melsalio_filer_save (string file, string type, string text) {
      return Melsalio.Filer.Save(file, type, text);
    }
    public bool melsalio_filer_copy (string file0, string file1) {
      // Only file1 is resolved under root/nabo/nabo/cigno and checked; file0 is passed to Copy as
      // given.
      if (!IsInside(root + "/nabo/nabo/cigno/", file1)) {
        return false;
      }
      return Melsalio.Filer.Copy(file0, root + "/nabo/nabo/cigno/" + file1);
    }
    public void melsalio_filer_delete (string file) {
      if (!IsInside(root + "/nabo/nabo/cigno/", file)) {
        return;
      }
      Melsalio.Filer.Delete(root + "/nabo/nabo/cigno/" + file);
    }
    /// <summary>
    /// Adds exactly one trailing separator to the base so that a sibling such as "data2" cannot
    /// match "data". GetFullPath then collapses "..": with dir "C:/app/data/", "a/b.txt" becomes
    /// C:\app\data\a\b.txt (true), while "../x.txt" becomes C:\app\x.txt (false). Paths that make
    /// GetFullPath throw return false.
    /// </summary>
    private static bool IsInside (string dir, string file) {
      try {
        string baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(dir + file);
        return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
      }
      catch (Exception) {
        return false;
      }
    }
    public string melsalio_print_list () {
      return Melsalio.Printer.List();
    }
    public bool melsalio_print (string printer, string type, string text) {
      return Melsalio.Printer.Print("Pelnotro Cigno", printer, type, text, root + "/data/sigs/");
    }
    public string melsalio_port_list () {
      return Melsalio.Port.List();
    }
    public string melsalio_network_list () {
      return Melsalio.Network.List().ToString();
    }
    /// <summary>
    /// "on" and "off" set the state, and any other value toggles it.
    /// </summary>
    public void melsalio_shell_screen (string op) {
      if (op.Equals("on")) {
        fullscreen = true;
      }
      else if (op.Equals("off")) {
        fullscreen = false;
      }
      else {
        fullscreen = !fullscreen;
      }
      Fullscreen();
    }
    public void melsalio_shell_exit () {
      Application.Exit();
    }
    public void melsalio_shell_debug (string text) {
      Console.WriteLine(text);
    }
    /// <summary>
    /// Fullscreen is dropped even when the url is then rejected; only absolute http or https
    /// addresses reach Process.Start, which opens them with the shell's default handler.
    /// </summary>
    public void melsalio_shell_browse (string url) {
      fullscreen = false;
      Fullscreen();
      Uri target;
      if (!Uri.TryCreate(url, UriKind.Absolute, out target) ||
          (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)) {
        return;
      }
      Process.Start(target.AbsoluteUri);
    }

    /// <summary>
    /// Melsalio may call this from another thread; Invoke blocks until the UI thread has run page
    /// function op with args.
    /// </summary>
    public void Callback (string op, object[] args) {
      Invoke(new Action(() => {
        pos.Document.InvokeScript(op, args);
      }));
    }

    /// <summary>
    /// args is a JSON object string, and the JSON reply comes back as a string.
    /// </summary>
    public string gw_datacap (string op, string args) {
      return Gateway.Datacap.Send(op, args);
    }
    public string gw_pax (string op, string args) {
      return Gateway.Pax.Send(op, args);
    }

    protected override void Dispose (bool disposing) {
      if (disposing && components != null) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent () {
      ComponentResourceManager resources = new ComponentResourceManager(typeof(Fenvatix));
      pos = new WebBrowser();
      SuspendLayout();
      // The first page still loads, but later navigations inside the control are blocked.
      pos.AllowNavigation = false;
      pos.Dock = DockStyle.Fill;
      pos.IsWebBrowserContextMenuEnabled = false;
      pos.Location = new Point(0, 0);
      pos.Margin = new Padding(0);
      pos.MinimumSize = new Size(15, 16);
      pos.Name = "pos";
      pos.ScriptErrorsSuppressed = true;
      pos.Size = new Size(1036, 693);
      pos.TabIndex = 5;
      pos.TabStop = false;
      pos.WebBrowserShortcutsEnabled = false;
      pos.NewWindow += OnNewWindow;
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      CausesValidation = false;
      ClientSize = new Size(1036, 693);
      Controls.Add(pos);
      // Default icon; the constructor may replace it based on args.
      Icon = (Icon) resources.GetObject("$this.Icon");
      Margin = new Padding(2, 2, 2, 2);
      Name = "Fenvatix";
      StartPosition = FormStartPosition.CenterScreen;
      Text = "C I G N O 3";
      FormClosing += OnFormClosing;
      Shown += OnShown;
      ResumeLayout(false);
    }
  }
}

/*
 * Checks the form that Page.Form gives: its title, icon, console log and the roots it hands to
 * Gateway.Log and Gateway.Pax at startup. It also checks that its file helpers cannot reach
 * outside the data and cigno folders, and how fullscreen and the context menu behave. The printer,
 * port and network lists are compared with what lpstat, the SERIALCOMM registry map and
 * NetworkInterface report on the same machine. All tests work in the folder tree under Page.Root
 * and leave their files there.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Resources;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

public class FormTests {
  [Fact]
  public void StartSetsBrandIconLogAndRoots () {
    var form = Page.Form;
    // Icon has no value equality, so the test compares the pixel at (8,8) of each icon's bitmap
    // instead.
    var brand = (Icon) new ResourceManager("Fenvatix.Properties.Resources", typeof(Fenvatix.Fenvatix).Assembly).GetObject("altatec_256_ico");
    Assert.Equal("C I G N O 3", form.Text);
    Assert.Equal(brand.ToBitmap().GetPixel(8, 8), form.Icon.ToBitmap().GetPixel(8, 8));
    // Startup must have created console.log directly under Page.Root, and it must give Gateway.Pax
    // the data folder beneath that root.
    Assert.True(File.Exists(Page.Root + "/console.log"));
    Assert.Equal(Page.Root, Gateway.Log.root);
    Assert.Equal(Page.Root + "/data", Gateway.Pax.root);
    // Named as the form names it: on a new machine Mono shows the value, not yet saved, only so.
    var zone = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Zones\\0\\");
    // If the value is missing, the cast of null to int throws, so this also fails when the form
    // never set it.
    Assert.NotEqual(0, (int) zone.GetValue("1201"));
  }

  [Fact]
  public void FilesStayInsideData () {
    Directory.CreateDirectory(Page.Root + "/data");
    // Names are taken relative to Page.Root/data. The "../console.log" read below shows that one
    // level up would be the root itself.
    Assert.True(Page.Form.melsalio_filer_write("note.txt", "hello"));
    Assert.Equal("hello", Page.Form.melsalio_filer_read("note.txt"));
    // A missing file inside data reads as an empty string. A path that leaves data reads as null,
    // so the two cases can be told apart.
    Assert.Equal("", Page.Form.melsalio_filer_read("missing.txt"));
    // A write that escapes data returns false and leaves no file at the root.
    Assert.False(Page.Form.melsalio_filer_write("../x.txt", "out"));
    Assert.False(File.Exists(Page.Root + "/x.txt"));
    Assert.Null(Page.Form.melsalio_filer_read("../console.log"));
  }

  [Fact]
  public void CopyAndDeleteStayInsideCigno () {
    string cigno = Page.Root + "/nabo/nabo/cigno/";
    Directory.CreateDirectory(cigno);
    string source = Path.GetTempFileName();
    File.WriteAllText(source, "logo");
    Assert.True(Page.Form.melsalio_filer_copy(source, "logo.png"));
    // The second copy onto an existing logo.png must also succeed, so copying overwrites the
    // target.
    Assert.True(Page.Form.melsalio_filer_copy(source, "logo.png"));
    Assert.Equal("logo", File.ReadAllText(cigno + "logo.png"));
    Assert.False(Page.Form.melsalio_filer_copy(source, "../logo.png"));
    Assert.False(File.Exists(Page.Root + "/nabo/nabo/logo.png"));
    // A source file that does not exist makes the copy return false.
    Assert.False(Page.Form.melsalio_filer_copy(source + ".missing", "other.png"));
    File.WriteAllText(Page.Root + "/nabo/nabo/keep.txt", "keep");
    // The delete gives back nothing, so an escaping path is checked by the target still being
    // there afterwards.
    Page.Form.melsalio_filer_delete("../keep.txt");
    Assert.True(File.Exists(Page.Root + "/nabo/nabo/keep.txt"));
    Page.Form.melsalio_filer_delete("logo.png");
    Assert.False(File.Exists(cigno + "logo.png"));
  }

  [Fact]
  public void ScreenOnOffToggle () {
    var form = Page.Form;
    form.melsalio_shell_screen("on");
    Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
    Assert.True(form.TopMost);
    form.melsalio_shell_screen("off");
    Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
    Assert.False(form.TopMost);
    // Toggling from off goes to the borderless, topmost state, and toggling again returns to a
    // normal window.
    form.melsalio_shell_screen("toggle");
    Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
    form.melsalio_shell_screen("toggle");
    Assert.False(form.TopMost);
  }

  [Fact]
  public void ContextMenuOffersFourItems () {
    // Single fails unless the form holds exactly one WebBrowser control.
    var menu = Page.Form.Controls.OfType<WebBrowser>().Single().ContextMenuStrip;
    menu.Show(Page.Form, Point.Empty);
    Assert.Equal(new[] { "Fullscreen", "Minimize", "Reload", "Exit" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
    bool topMost = Page.Form.TopMost;
    // The item is found by its Name. The test only checks that TopMost flips, so it passes
    // whatever state earlier tests left behind.
    menu.Items["fullscreen"].PerformClick();
    Assert.NotEqual(topMost, Page.Form.TopMost);
    menu.Close();
  }

  [Fact]
  public void PrinterListNamesCupsQueues () {
    // lpstat -e prints one CUPS destination per line. The expected value joins those lines with
    // '|' after trimming the final newline.
    var lpstat = Process.Start(new ProcessStartInfo("lpstat", "-e") { RedirectStandardOutput = true, UseShellExecute = false });
    string queues = lpstat.StandardOutput.ReadToEnd().Trim().Replace('\n', '|');
    lpstat.WaitForExit();
    Assert.Equal(queues, Page.Form.melsalio_print_list());
  }

  [Fact]
  public void PortListTakesUsbSerialFromRegistry () {
    using (var map = Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM")) {
      // Only the USB serial and Prolific entries are expected back, and COM1 from \Device\Serial0
      // is not. The lower-case "com7" returns as "COM7".
      map.SetValue("\\Device\\USBSER000", "com7");
      map.SetValue("\\Device\\Serial0", "COM1");
      map.SetValue("\\Device\\ProlificSerial0", "COM9");
    }
    try {
      // The result is sorted before comparing, so the order of the list does not matter.
      Assert.Equal(new[] { "COM7", "COM9" }, Page.Form.melsalio_port_list().Split('|').OrderBy(p => p));
    }
    finally {
      // The key is removed even when the assertion fails, so a later run starts without these
      // entries.
      Registry.LocalMachine.DeleteSubKeyTree("HARDWARE\\DEVICEMAP\\SERIALCOMM");
    }
  }

  [Fact]
  public void NetworkListsUpEthernetAndWifi () {
    var up = NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up &&
      (a.NetworkInterfaceType == NetworkInterfaceType.Ethernet || a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)).ToList();
    var list = JArray.Parse(Page.Form.melsalio_network_list());
    Assert.Equal(up.Count, list.Count);
    // Entries with no ip are counted above but are not checked here.
    foreach (JObject info in list.Where(i => i["ip"] != null)) {
      string[] ip = ((string) info["ip"]).Split('.'), mask = ((string) info["mask"]).Split('.');
      string[] pattern = ((string) info["pattern"]).Split('.');
      for (int i = 0; i < 4; i++) {
        Assert.Equal(mask[i] == "0" ? "x" : ip[i], pattern[i]);
      }
    }
  }
}

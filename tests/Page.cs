using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The one window Program.Main opens, whose public methods the page calls; root is the exe's
/// folder, as the form works it out.
/// </summary>
static class Page {
  public static readonly Fenvatix.Fenvatix Form = new Fenvatix.Fenvatix(new[] { "altatec" });
  public static readonly string Root = Path.GetDirectoryName(Application.ExecutablePath).Replace('\\', '/');
}

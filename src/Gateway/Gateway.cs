namespace Gateway {
  using System;
  using System.IO;
  using System.Runtime.InteropServices;

  public static class Log {
    public static string root;

    /// <summary>
    /// One file per day under root/logs. Newlines and tabs are removed so each entry stays on one
    /// line.
    /// </summary>
    public static void log(string text)
    {
      string folder=root+"/logs";
      if(!Directory.Exists(folder))
      {
        Directory.CreateDirectory(folder);
      }
      DateTime now=DateTime.Now;
      folder=folder+"/gw."+now.ToString("yyyyMMdd")+".log";
      using(StreamWriter writer=File.AppendText(folder))
      {
        writer.WriteLine(now.ToString("MM-dd HH:mm:ss")+" "+text.Replace(Environment.NewLine,string.Empty).Replace("\t",string.Empty));
      }
    }
  }

  public static class Datacap
  {
    private static DSIEMVXLib.DsiEMVX dsi;

    /// <summary>
    /// The COM object is created once and reused. An unknown op or any exception returns "".
    /// </summary>
    public static string Send(string op,string args)
    {
      try
      {
        if(dsi==null)
        {
          dsi=(DSIEMVXLib.DsiEMVX)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("F17CF553-1802-4450-92E1-469A0544FD63")));
        }
        if(op.Equals("GetDevicesInfo"))
        {
          return dsi.GetDevicesInfo();
        }
        if(op.Equals("ProcessTransaction"))
        {
          Log.log(args);
          string r=dsi.ProcessTransaction(args);
          Log.log(r);
          return r;
        }
      }
      catch(Exception)
      {}
      return "";
    }
  }
}

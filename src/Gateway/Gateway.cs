/*
 * Links the host program to a COM library and to raw TCP peers, and writes daily log files. Log
 * appends one line per call to a per-day file under root, which must be set before the first log
 * call. Datacap creates one shared COM object on first use and sends two operation names to it,
 * logging transaction requests and replies. Tcp opens a new connection per call, writes one
 * request, does one read into a 5000-byte buffer shared by both of its methods, then closes.
 * Failures come back as ERROR_ strings rather than exceptions.
 */
namespace Gateway {
  using System;
  using System.IO;
  using System.Runtime.InteropServices;
  using System.Net.Sockets;
  using System.Text;
  using Melsalio;

  public static class Log {
    public static string root;

    public static void log(string text)
    {
      // The logs folder is created on demand, and each day gets its own file named gw. followed by
      // the yyyyMMdd date; each entry starts with a MM-dd HH:mm:ss stamp.
      string folder=root+"/logs";
      if(!Directory.Exists(folder))
      {
        Directory.CreateDirectory(folder);
      }
      DateTime now=DateTime.Now;
      folder=folder+"/gw."+now.ToString("yyyyMMdd")+".log";
      using(StreamWriter writer=File.AppendText(folder))
      {
        // Environment.NewLine sequences and tabs are removed so a multi-line payload is flattened
        // onto one log line.
        writer.WriteLine(now.ToString("MM-dd HH:mm:ss")+" "+text.Replace(Environment.NewLine,string.Empty).Replace("\t",string.Empty));
      }
    }
  }

  public static class Datacap
  {
    /// <summary>
    /// Created on the first Send and kept for the life of the process; if creation throws, it stays
    /// null and the next call tries again.
    /// </summary>
    private static DSIEMVXLib.DsiEMVX dsi;

    /// <summary>
    /// The COM object is created once and reused. An unknown op or any exception before the reply
    /// returns ""; a reply that can't be logged is still returned.
    /// </summary>
    public static string Send(string op,string args)
    {
      try
      {
        if(dsi==null)
        {
          dsi=(DSIEMVXLib.DsiEMVX)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("F17CF553-1802-4450-92E1-469A0544FD63")));
        }
        // Operation names are compared case-sensitively; GetDevicesInfo takes no args and is not
        // logged.
        if(op.Equals("GetDevicesInfo"))
        {
          return dsi.GetDevicesInfo();
        }
        if(op.Equals("ProcessTransaction"))
        {
          // The request is logged before the call, so a failing log write here throws into the
          // outer catch and ProcessTransaction is not reached.
          Log.log(args);
          string r=dsi.ProcessTransaction(args);
          try{Log.log(r);}catch(Exception){}
          return r;
        }
      }
      catch(Exception)
      {}
      return "";
    }
  }

    public static class Tcp
    {
        /// <summary>
        /// One buffer holds both the outgoing ASCII request and the reply, so a request must encode
        /// to at most 5000 bytes and a reply is cut at 5000 bytes.
        /// </summary>
        static byte[] bytes = new byte[5000]; //MAX PACKET

        public static string Send(String url, String args, bool base64)
        {
            Console.WriteLine(url);
            Console.WriteLine(args);

            TcpClient tcp = null;
            NetworkStream stream = null;
            String res = "";
            try
            {
                //CHECK IF TIMEOUT PARAM EXISTS
                int timeout = 0;
                String[] split = url.Split('|');
                if (split.Length > 1)
                {
                    url = split[0];
                    timeout = int.Parse(split[1]);
                }

                //CONNECT
                split = url.Split(':');

                tcp = new TcpClient();
                // Waits at most 3000 ms for the connection; a connect still pending then leaves
                // Connected false and yields ERROR_CONNECTION rather than an exception.
                tcp.ConnectAsync(split[0], int.Parse(split[1])).Wait(3000);
                if (!tcp.Connected)
                {
                    res = "ERROR_CONNECTION";
                }
                else
                {
                    //RECEIVE TIMEOUT
                    if (timeout > 0) tcp.ReceiveTimeout = timeout;

                    stream = tcp.GetStream();

                    //WRITE
                    if (base64)
                    {
                        byte[] data = System.Convert.FromBase64String(args);
                        stream.Write(data, 0, data.Length);
                    }
                    else
                    {
                        Int32 i = Encoding.ASCII.GetBytes(args, 0, args.Length, bytes, 0);
                        stream.Write(bytes, 0, i);
                    }

                    stream.Flush();

                    //READ
                    int j = stream.Read(bytes, 0, bytes.Length);

                    //REPLY B64 BACK
                    if (base64)
                    {
                        res = System.Convert.ToBase64String(bytes, 0, j);
                    }
                    else
                    {
                        res = System.Text.Encoding.ASCII.GetString(bytes, 0, j);
                    }
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.StackTrace);
                res = "ERROR_READ";
            }
            finally
            {
                if (stream != null) stream.Close();
                if (tcp != null) tcp.Close();
            }

            Console.WriteLine(res);
            return res;
        }

        /// <summary>
        /// Same exchange as Send but without the timeout or base64 options; the result, including
        /// ERROR_ strings, is passed to callback.Callback with op and a one-element array instead
        /// of being returned.
        /// </summary>
        public async static void SendAsync(String url, String args, Callback callback, String op)
        {
            Console.WriteLine(url);
            Console.WriteLine(args);

            TcpClient tcp = null;
            NetworkStream stream = null;
            String res = "";

            try
            {
                //CONNECT
                String[] split = url.Split(':');

                tcp = new TcpClient();
                tcp.ConnectAsync(split[0], int.Parse(split[1])).Wait(3000);
                if (!tcp.Connected)
                {
                    res = "ERROR_CONNECTION";
                }
                else
                {
                    stream = tcp.GetStream();

                    //WRITE
                    Int32 i = Encoding.ASCII.GetBytes(args, 0, args.Length, bytes, 0);
                    stream.Write(bytes, 0, i);

                    stream.Flush();

                    //READ
                    int j = await stream.ReadAsync(bytes, 0, bytes.Length);
                    res = System.Text.Encoding.ASCII.GetString(bytes, 0, j);
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.StackTrace);
                res = "ERROR_READ";
            }
            finally
            {
                if (stream != null) stream.Close();
                if (tcp != null) tcp.Close();
            }

            Console.WriteLine(res);
            callback.Callback(op, new Object[] { res });
        }
    }
}

/*
 * Provides desktop services to the host: a serial modem whose incoming text is passed on through a
 * Callback, file reads, writes and dialogs, raw and GDI printing, serial port listing and network
 * adapter listing. Modem keeps one open SerialPort and the callback in static fields, and Received
 * events only arrive after Connect succeeds. Printer takes text that may hold a <sign:...> or
 * <sign2:...> tag, draws the signature as an ESC/POS raster image and spools text, image and text
 * as one raw job. Otherwise it draws plain text through a PrintDocument whose page handler reads
 * static line state. Lists come back as '|'-joined strings or a JSON array.
 */
namespace Melsalio {

  using System;
  using System.IO;
  using Newtonsoft.Json.Linq;
  using System.Drawing;
  using System.Drawing.Printing;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Net.NetworkInformation;
  using System.Runtime.InteropServices;
  using System.Text;

  /// <summary>
  /// Methods share the static port and callback, so only one modem connection exists at a time;
  /// Connect replaces any earlier one.
  /// </summary>
  public static class Modem {
    private static Callback callback;
    private static System.IO.Ports.SerialPort modem;

    /// <summary>
    /// Looks under HKLM\SYSTEM\CurrentControlSet\Enum\USB\&lt;vidpid&gt; and returns the first
    /// device instance's PortName that starts with COM. Returns null when the key or such a value
    /// is missing. A name found here may belong to a device that is no longer attached.
    /// </summary>
    private static string Port(string vidpid){
      Microsoft.Win32.RegistryKey usb=Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\"+vidpid);
      if(usb == null){
        return null;
      }
      foreach(string instance in usb.GetSubKeyNames()){
        var parameters = usb.OpenSubKey(instance+"\\Device Parameters");
        if(parameters != null){
          var name = System.Convert.ToString(parameters.GetValue("PortName"));
          if(name.StartsWith("COM")){
            return name;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Tries the three vendor/product IDs in list order and accepts a registry port name only if it
    /// is also among the ports present now, so a device that left a registry entry but is unplugged
    /// is skipped.
    /// </summary>
    private static string Port(){
      string[] names=System.IO.Ports.SerialPort.GetPortNames();
      if(names== null||names.Length==0){return null;}
      foreach(var vidpid in new string[]{"VID_0572&PID_1349","VID_0572&PID_1329","VID_047E&PID_2892"}){
        var name=Port(vidpid);
        if (name != null &&System.Array.IndexOf(names,name) !=-1){
          System.Console.WriteLine("Modem.Port "+vidpid+" "+name);
          return name;
        }
      }
      return null;
    }

    public static bool Connect(Callback callback,string port){
      Modem.callback=callback;
      // "AUTO" switches to detection; any other value is used directly as the port name. The
      // callback is stored even when Connect later returns false.
      if(port.Equals("AUTO")){
        port=Port();
      }
      if(port==null){
        return false;
      }
      // Closing any earlier connection first means a failed Connect leaves no port open.
      Disconnect();
      try{
        // 9600 baud, 8 data bits, no parity, one stop bit.
        modem=new System.IO.Ports.SerialPort(port,9600,System.IO.Ports.Parity.None,8,System.IO.Ports.StopBits.One);
        modem.Open();
        System.Console.WriteLine("Modem.IsOpen ["+modem.IsOpen.ToString()+"]");
      }catch(Exception ex){
        System.Console.WriteLine(ex.StackTrace);
        return false;
      }
      string reply= null;
      // Up to three AT probes; the loop ends at the first OK, and any other final reply or null
      // closes the port and fails.
      for(int attempt= 0;attempt<3;attempt++){
        reply= Call("AT");
        System.Console.WriteLine("...ok="+reply);
        if(reply!= null&&reply.Equals("OK")){break;}
      }
      if(reply == null||!reply.Equals("OK")){
        Disconnect();
        return false;
      }
      // The setup commands are tried in order and later ones are not sent once one answers OK; if
      // none does, the port is closed and Connect fails.
      foreach(var command in new string[]{"AT#CID=1","AT+VCID=1","AT#CC1","AT*ID1","AT%CCID=1","AT#CLS=8#CID=1"}){
        reply=Call(command);
        System.Console.WriteLine("...ok="+reply);
        if(reply != null &&reply.Equals("OK")){
          break;
        }
      }
      if(reply ==null||!reply.Equals("OK")){
        Disconnect();
        return false;
      }
      // The handler is attached only after the command exchanges, so AT replies are read by Call
      // rather than forwarded to the callback.
      modem.DataReceived+=new System.IO.Ports.SerialDataReceivedEventHandler(Received);
      System.Console.WriteLine("Modem.Connect [true]");
      return true;
    }

    public static void Disconnect(){
      try{
        if(modem !=null && modem.IsOpen){
          modem.DiscardOutBuffer();
          modem.DiscardInBuffer();
          modem.Close();
          modem =null;
          System.Console.WriteLine("Modem.Disconnect");
        }
      }catch(Exception ex){
        System.Console.WriteLine(ex.StackTrace);
      }
    }

    /// <summary>
    /// Clears both buffers so the next read sees only the reply to this command, appends a carriage
    /// return and converts each char to one byte; a char above 255 makes Convert.ToByte throw. The
    /// appended \r makes a successful count at least 1, so 0 always means failure.
    /// </summary>
    private static int Send(string data){
      try{
        modem.DiscardOutBuffer();
        modem.DiscardInBuffer();
        data+="\r";
        char[] chars=data.ToCharArray();
        var bytes=new byte[data.Length];
        for(int i=0;i<chars.Length;i++){
          bytes[i]=System.Convert.ToByte(chars[i]);
        }
        modem.Write(bytes,0,data.Length);
        return data.Length;
      }catch(Exception ex){
        System.Console.WriteLine(ex.StackTrace);
        return 0;
      }
    }

    /// <summary>
    /// Reads up to ten lines with a 50 ms timeout each and returns the last non-blank trimmed one,
    /// so an echoed "AT" followed by "OK" yields "OK". The first read that times out or fails ends
    /// the loop; null means the send failed or nothing non-blank arrived.
    /// </summary>
    private static string Call(string data){
      if(Send(data)==0){return null;}
      // The timeout stays set on the port after Call returns.
      modem.ReadTimeout=50;
      string last=null;
      for(int i=0;i<10;i++){
        string line=null;
        try{
          line=modem.ReadLine();
        }catch(Exception){break;}
        if(line !=null){line=line.Trim();}
        if(line.Length>0){last=line;}
      }
      return last;
    }

    /// <summary>
    /// Runs on the SerialPort event thread; all buffered text is taken at once and forwarded
    /// trimmed, and blank chunks are dropped. Data arriving over several events produces one
    /// callback per event.
    /// </summary>
    private static void Received(object sender,System.IO.Ports.SerialDataReceivedEventArgs e){
      string text= modem.ReadExisting();
      if(text==null){
        return;
      }
      System.Console.WriteLine("["+text+"]");
      text=text.Trim();
      if(text.Length==0){return;}
      callback.Callback("melsalio_modem",new object[]{text});
    }
  }

  public static class Filer{
    /// <summary>
    /// Creates or overwrites the file; any I/O failure returns false instead of throwing.
    /// </summary>
    public static bool Write(string path,string text){
      System.Diagnostics.Trace.WriteLine("Filer.Write "+path);
      try{
        using (StreamWriter writer=File.CreateText(path)) {
          writer.Write(text);
        }
        return true;
      }catch (Exception ex) {
        Trace.WriteLine(ex.StackTrace);
        return false;
      }
    }

    /// <summary>
    /// A missing file gives "" and a read failure gives null, so callers can tell the two apart.
    /// </summary>
    public static string Read(string path){
      Trace.WriteLine("Filer.Read "+path);
      if(!File.Exists(path)) {
        return "";
      }
      try{return File.ReadAllText(path);}catch (Exception ex) {
        Trace.WriteLine(ex.StackTrace);return null;}
    }

    /// <summary>
    /// Only the "image" type sets a filter. Returns null on cancel, otherwise the path with
    /// backslashes turned into forward slashes.
    /// </summary>
    public static string Select(string type){
      var dialog=new System.Windows.Forms.OpenFileDialog();
      if(type.Equals("image")){
        dialog.Filter="Image Files|*.jpg;*.png;*.gif";
      }
      dialog.InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
      if(dialog.ShowDialog()!=System.Windows.Forms.DialogResult.OK){return null;}
      return dialog.FileName.Replace('\\','/');
    }

    /// <summary>
    /// For "image/png;base64" the text is decoded and written as bytes; any other type is written
    /// as ASCII, where each non-ASCII char becomes '?'. Returns false when the dialog is cancelled
    /// or gives an empty name.
    /// </summary>
    public static bool Save(string file,string type,string text){
      var dialog=new System.Windows.Forms.SaveFileDialog();
      dialog.FileName=file;
      if(type.Equals("csv")){
        dialog.Filter="CSV Files|*.csv";
      }
      if(type.Equals("image/png;base64")){
        dialog.Filter="Image Files|*.png";
      }
      dialog.InitialDirectory=System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      if(dialog.ShowDialog()!=System.Windows.Forms.DialogResult.OK){return false;}
      if(dialog.FileName.Length==0){return false;}
      byte[] data;
      if(type.Equals("image/png;base64")){
        data=System.Convert.FromBase64String(text);
      }else{
        data=System.Text.Encoding.ASCII.GetBytes(text);
      }
      Stream stream=dialog.OpenFile();
      stream.Write(data,0,data.Length);
      stream.Close();
      return true;
    }

    /// <summary>
    /// The destination is deleted first because File.Copy without overwrite throws when it exists;
    /// the result is whether the copy exists afterwards.
    /// </summary>
    public static bool Copy(string file0,string file1){
      if(!File.Exists(file0)){return false;}
      if(File.Exists(file1)){File.Delete(file1);}
      File.Copy(file0,file1);
      return File.Exists(file1);
    }

    public static void Delete(string file){
      File.Delete(file);
    }
  }

  /// <summary>
  /// font, lines and line are shared between PrintDocument and the PrintPage handler, which the
  /// framework calls once per page.
  /// </summary>
  public static class Printer {
    private static Font font;
    private static string[] lines;
    private static int line;

    /// <summary>
    /// Win32 spooler calls used by PrintRaw in the order open, start document, start page, write,
    /// end page, end document, close.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] [MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// Installed printer names joined with '|', or "" when none are installed.
    /// </summary>
    public static string List(){
      string names="";
      foreach(string printer in PrinterSettings.InstalledPrinters){
        if(names.Length>0){names+="|";}
        names+=printer;
      }
      return names;
    }

    /// <summary>
    /// Type "reg" prints through GDI, where a signature tag leaves only its placeholder line.
    /// Otherwise the signature comes from the file path plus the name in &lt;sign:name&gt;, or
    /// inline from &lt;sign2:data&gt;. If it can't be read or drawn, the raw job carries the
    /// placeholder text alone.
    /// </summary>
    public static bool Print(string name,string printer,string type,string text,string path){
      string head=null;
      string tail=null;
      string signFile=null;
      string signData=null;
      text=Extract(text,out head,out tail,out signFile,out signData);
      if(type.Equals("reg")){
        return PrintDocument(name,printer,text);
      }
      byte[] image=null;
      try{
        if(signFile!=null){
          signData=Filer.Read(path+signFile);
        }
        if(signData!=null&&signData.Length>0){
          image=DrawSignature(signData);
        }
      }catch(Exception ex){
        System.Console.WriteLine(ex.StackTrace);
      }
      if(image==null){
        return PrintRaw(name,printer,text,null,null);
      }
      // With an image, head and tail are the text before and after the tag rather than the
      // placeholder version; up to two newlines right after the tag are dropped so the text
      // resumes directly under the image.
      if(tail.StartsWith("\n")){
        tail=tail.Substring(tail.StartsWith("\n\n")?2:1);
      }
      // ESC a n selects justification, 0 for left and 1 for centre, so the image is centred and
      // the following text returns to left alignment.
      string alignLeft="\u001Ba\0";
      string alignCenter="\u001Ba\u0001";
      return PrintRaw(name,printer,head+alignCenter,image,alignLeft+tail);
    }

    /// <summary>
    /// &lt;sign2:...&gt; takes priority, and &lt;sign:...&gt; is only looked for when it is absent.
    /// The tag becomes a blank line and a centred line: the tag contents for sign, or SIGNATURE
    /// VERIFIED for sign2. E.g. "A&lt;sign:x.txt&gt;B" becomes "A\n\n" plus 17 spaces plus
    /// "x.txtB".
    /// </summary>
    private static string Extract(string text,out string text1,out string text2,out string sign,out string sign2){
      text1=text;
      text2="";
      sign=null;
      sign2=null;
      try{
        ExtractTag(text,"<sign2:",out text1,out sign2,out text2);
        if(sign2==null){
          ExtractTag(text,"<sign:",out text1,out sign,out text2);
        }
      }catch(Exception){}
      if(sign!=null){
        text=text1+"\n\n"+Center(sign)+text2;
      }
      if(sign2!=null){
        text=text1+"\n\n"+Center("SIGNATURE VERIFIED")+text2;
      }
      return text;
    }

    /// <summary>
    /// Splits at the first tag and the first '&gt;' after it; e.g. "ab&lt;sign:c&gt;d" with tag
    /// "&lt;sign:" gives "ab", "c" and "d". With no tag or no closing '&gt;', contents and text2
    /// stay null and text1 is the whole text.
    /// </summary>
    private static void ExtractTag(string text,string tag,out string text1,out string contents,out string text2){
      text1=text;
      contents=null;
      text2=null;
      int start=text.IndexOf(tag);
      if(start==-1){return;}
      int end=text.IndexOf(">",start);
      if(end==-1){return;}
      text1=text.Substring(0,start);
      contents=text.Substring(start+tag.Length,end-(start+tag.Length));
      text2=text.Substring(end+1);
    }

    /// <summary>
    /// Left-pads to centre within 40 columns; e.g. an 18-char text gets (40-18)/2 = 11 spaces. Text
    /// of 40 chars or more is returned unchanged, and no right padding is added.
    /// </summary>
    private static string Center(string text){
      string spaces="                                        ";
      if(text.Length>=spaces.Length){return text;}
      return spaces.Substring(0,(spaces.Length-text.Length)/2)+text;
    }

    /// <summary>
    /// The signature is "x,y" points joined by '^', and the final element is never read, so the
    /// data is expected to end with '^'. Points with Y equal to 65535 are left out of the bounds,
    /// and no line is drawn to or from them. Malformed points are skipped while measuring but throw
    /// while drawing, which Print catches.
    /// </summary>
    private static byte[] DrawSignature(string signature){
      string[] dots=signature.Split('^');
      int minX=-1;
      int minY=-1;
      int maxX=-1;
      int maxY=-1;
      for(int i=0;i<dots.Length-1;i++){
        try{
          Point dot=point(dots[i]);
          if(dot.Y==65535){continue;}
          if(minX==-1||minX>dot.X){minX=dot.X;}
          if(maxX==-1||maxX<dot.X){maxX=dot.X;}
          if(minY==-1||minY>dot.Y){minY=dot.Y;}
          if(maxY==-1||maxY<dot.Y){maxY=dot.Y;}
        }catch(Exception){}
      }
      // The bitmap spans exactly the bounds, e.g. X from 10 to 50 gives width 41, and points are
      // shifted by the minimum. When no point counts, all bounds stay -1 and the image is 1×1.
      int width=maxX-minX+1;
      int height=maxY-minY+1;
      var bitmap=new Bitmap(width,height);
      var graphics=Graphics.FromImage(bitmap);
      graphics.FillRectangle(Brushes.White,0,0,width,height);
      var pen=new Pen(Color.Black,2f);
      for(int i=1;i<dots.Length-1;i++){
        Point from=point(dots[i-1]);
        if(from.Y!=65535){
          Point to=point(dots[i]);
          if(to.Y!=65535){
            graphics.DrawLine(pen,from.X-minX,from.Y-minY,to.X-minX,to.Y-minY);
          }
        }
      }
      pen.Dispose();
      graphics.Dispose();
      using(bitmap){return DecodeImage(bitmap);}
    }

    private static Point point(string dot){
      string[] parts=dot.Split(',');
      return new Point(int.Parse(parts[0]),int.Parse(parts[1]));
    }

    /// <summary>
    /// Builds an ESC/POS GS v 0 raster command, then bytes per row and row count, each as a low
    /// byte and a zero high byte, then the rows. A pixel prints as bit 1 unless all three channels
    /// exceed 160. Rows are padded with 0 bits to whole bytes: width 41 gives rest 1, seven padding
    /// bits, 48 bits and 6 bytes per row.
    /// </summary>
    private static byte[] DecodeImage(Bitmap bmp){
      int width=bmp.Width;
      int height=bmp.Height;
      // Height is capped at 255 so it fits the low byte; rows below that are dropped.
      if(height>255){height=255;}
      int rest=width%8;
      string padding="";
      for(int i=0;rest>0&&i<8-rest;i++){padding+="0";}
      var rows=new List<string>();
      for(int y=0;y<height;y++){
        var bits=new StringBuilder();
        for(int x=0;x<width;x++){
          Color pixel=bmp.GetPixel(x,y);
          bits.Append(pixel.R>160&&pixel.G>160&&pixel.B>160?"0":"1");
        }
        if(rest>0){bits.Append(padding);}
        var hex=new StringBuilder();
        // Each group of four bits becomes one uppercase hex digit, which Hex2Bytes later pairs
        // into bytes.
        for(int i=0;i<bits.Length;i+=4){
          int nibble=System.Convert.ToInt32(bits.ToString(i,4),2);
          hex.Append(nibble.ToString("X1"));
        }
        rows.Add(hex.ToString());
      }
      string command="1D763000";
      string bytesWide=(width%8==0?width/8:width/8+1).ToString("X2")+"00";
      string rowsHigh=height.ToString("X2")+"00";
      var stream=new MemoryStream();
      var writer=new BinaryWriter(stream);
      writer.Write(Hex2Bytes(command));
      writer.Write(Hex2Bytes(bytesWide));
      writer.Write(Hex2Bytes(rowsHigh));
      foreach(var row in rows){
        writer.Write(Hex2Bytes(row));
      }
      return stream.ToArray();
    }

    private static byte[] Hex2Bytes(string hex){
      int length=hex.Length;
      byte[] bytes=new byte[length/2];
      for(int i=0;i<length;i+=2){
        bytes[i/2]=(byte)((Hex2Int(hex[i])<<4)+Hex2Int(hex[i+1]));
      }
      return bytes;
    }

    /// <summary>
    /// Handles only 0-9 and uppercase A-F, which is all the X1 and X2 formats above produce.
    /// </summary>
    private static int Hex2Int(char hex){
      return hex<='9'?hex-'0':hex-'A'+10;
    }

    /// <summary>
    /// Steps are nested so every stage that started is ended and the handle closed even when a
    /// write fails, and each write is attempted only if the previous one succeeded. The char count
    /// is passed as the byte count, which matches the ANSI buffer for single-byte characters.
    /// Returns true only if every requested write succeeded.
    /// </summary>
    private static bool PrintRaw(string name,string printer,string text1,byte[] bytes,string text2){
      bool ok=false;
      IntPtr handle=IntPtr.Zero;
      if(OpenPrinter(printer,out handle,IntPtr.Zero)){
        var doc=new DOCINFOA();
        doc.pDocName=name;
        doc.pDataType="RAW";
        if(StartDocPrinter(handle,1,doc)){
          if(StartPagePrinter(handle)){
            IntPtr buffer=Marshal.StringToCoTaskMemAnsi(text1);
            int written=0;
            ok=WritePrinter(handle,buffer,text1.Length,out written);
            Marshal.FreeCoTaskMem(buffer);
            if(ok&&bytes!=null){
              buffer=Marshal.AllocCoTaskMem(bytes.Length);
              Marshal.Copy(bytes,0,buffer,bytes.Length);
              written=0;
              ok=WritePrinter(handle,buffer,bytes.Length,out written);
              Marshal.FreeCoTaskMem(buffer);
            }
            if(ok&&text2!=null){
              buffer=Marshal.StringToCoTaskMemAnsi(text2);
              written=0;
              ok=WritePrinter(handle,buffer,text2.Length,out written);
              Marshal.FreeCoTaskMem(buffer);
            }
            EndPagePrinter(handle);
          }
          EndDocPrinter(handle);
        }
        ClosePrinter(handle);
      }
      if(!ok){
        // The imports set SetLastError, so the code of the last failing spooler call can be read
        // here.
        System.Console.WriteLine("Print, Error "+Marshal.GetLastWin32Error().ToString());
      }
      return ok;
    }

    /// <summary>
    /// Resets the shared line state before each job so PrintPage starts at the first line; the font
    /// is created once and reused. Any exception during setup or printing returns false.
    /// </summary>
    private static bool PrintDocument(string name,string printer,string text){
      lines=text.Split('\n');
      line=0;
      try{
        if(font==null){
          font=new Font("Lucida Console",8f);
        }
        var document=new System.Drawing.Printing.PrintDocument();
        document.DocumentName=name;
        document.PrinterSettings.PrinterName=printer;
        document.DefaultPageSettings.Margins=new Margins(0,0,0,0);
        document.PrintPage+=new PrintPageEventHandler(PrintPage);
        document.Print();
      }catch(Exception){
        return false;
      }
      return true;
    }

    /// <summary>
    /// Pages wider than 350 hundredths of an inch get a 25-unit margin, narrower ones none. A
    /// height of 1100 with a 12.5 line height fits (1100-50)/12.5 = 84 lines. HasMorePages makes
    /// the framework call this again, resuming at line.
    /// </summary>
    private static void PrintPage(object sender,PrintPageEventArgs ev){
      int margin=ev.PageBounds.Width>350?25:0;
      float lineHeight=font.GetHeight(ev.Graphics);
      float linesPerPage=(ev.PageBounds.Height-2*margin)/lineHeight;
      int count=0;
      while(count<linesPerPage&&line<lines.Length){
        float top=margin+count*lineHeight;
        ev.Graphics.DrawString(lines[line],font,Brushes.Black,margin,top,new StringFormat());
        count++;
        line++;
      }
      ev.HasMorePages=line<lines.Length;
    }

    /// <summary>
    /// Matches the Win32 DOC_INFO_1 layout passed to StartDocPrinter at level 1; pOutputFile stays
    /// null and pDataType is set to RAW so the bytes reach the printer unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DOCINFOA {
      [MarshalAs(UnmanagedType.LPStr)]
      public string pDocName;
      [MarshalAs(UnmanagedType.LPStr)]
      public string pOutputFile;
      [MarshalAs(UnmanagedType.LPStr)]
      public string pDataType;
    }
  }

  public class Port
  {
    /// <summary>
    /// Keeps SERIALCOMM entries whose value name contains usbser or prolificserial in any case,
    /// joined with '|', e.g. "COM3|COM7". Returns null when the key is missing and "" when nothing
    /// matches.
    /// </summary>
    public static string List()
    {
      var serialComm=Microsoft.Win32.Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
      if(serialComm==null)
      {return null;
      }
      string ports="";
      foreach(var name in serialComm.GetValueNames())
      {
        if(name.ToLower().Contains("usbser")||name.ToLower().Contains("prolificserial")){
          var port=System.Convert.ToString(serialComm.GetValue(name)).ToUpper();
          if(port.StartsWith("COM")){
            if(ports.Length>0){ports+="|";}
            ports+=port;
          }
        }
      }
      return ports;
    }
  }

  public class Network{
    /// <summary>
    /// Adds one JSON object per adapter that is up and is Ethernet or Wi-Fi. It holds the first
    /// IPv4 address with its mask and pattern, the first IPv4 gateway and up to two IPv4 DNS
    /// servers. Keys with no matching address are absent, so an object may be empty.
    /// </summary>
    public static JArray List(){
      JArray list=new JArray();
      foreach(var adapter in NetworkInterface.GetAllNetworkInterfaces()){
        if(adapter.OperationalStatus==OperationalStatus.Up){
          if(adapter.NetworkInterfaceType==NetworkInterfaceType.Ethernet||adapter.NetworkInterfaceType==NetworkInterfaceType.Wireless80211){
            JObject info=new JObject();
            var properties=adapter.GetIPProperties();
            foreach(UnicastIPAddressInformation address in properties.UnicastAddresses){
              if(address.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork){
                info.Add("ip",address.Address.ToString());
                info.Add("mask",address.IPv4Mask.ToString());
                info.Add("pattern",pattern(address.Address.ToString(),address.IPv4Mask.ToString()));
                break;
              }
            }
            foreach(GatewayIPAddressInformation gateway in properties.GatewayAddresses){
              if(gateway.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork){
                info.Add("gateway",gateway.Address.ToString());
                break;
              }
            }
            foreach(System.Net.IPAddress dns in properties.DnsAddresses){
              if(dns.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork){
                // The first IPv4 server fills dns1; the next fills dns2 and ends the loop.
                if(info.GetValue("dns1")==null){
                  info.Add("dns1",dns.ToString());
                }else{
                  info.Add("dns2",dns.ToString());
                  break;
                }
              }
            }
            list.Add(info);
            System.Console.WriteLine(adapter.Description+" "+info.ToString());
          }
        }
      }
      return list;
    }

    private static string pattern(string ip,string mask){
      string[] ipParts=ip.Split('.');
      var maskParts=mask.Split('.');
      for(int i=0;i<maskParts.Length;i++){
        maskParts[i]=maskParts[i].Equals("0")?"x":((ipParts.Length<i-1)?"?":ipParts[i]);
      }
      return string.Join(".",maskParts);
    }
  }

}

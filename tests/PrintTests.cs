/*
 * Prints through Page.Form.melsalio_print in raw mode with WINSPOOL_DIR set to a fresh temporary
 * folder, then reads the bytes left there in a file named after the printer. The tests check the
 * ESC/POS output: a signature drawn from pen points becomes a centred GS v 0 raster image, and a
 * signature file that does not exist becomes its name printed as text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class PrintTests {
  /// <summary>
  /// Prints raw through the winspool stand-in and gives back the bytes that reached the printer.
  /// </summary>
  private static byte[] PrintRaw (string printer, string text) {
    string spool = Path.Combine(Path.GetTempPath(), "spool-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(spool);
    Environment.SetEnvironmentVariable("WINSPOOL_DIR", spool);
    try {
      Assert.True(Page.Form.melsalio_print(printer, "raw", text));
      return File.ReadAllBytes(spool + "/" + printer);
    }
    finally {
      // The variable is cleared even when printing fails, so later tests find no spool folder.
      Environment.SetEnvironmentVariable("WINSPOOL_DIR", null);
    }
  }

  private static byte[] Ascii (string text) {
    return Encoding.ASCII.GetBytes(text);
  }

  [Fact]
  public void RawReceiptWithSignaturePoints () {
    byte[] printed = PrintRaw("receipt", "HEAD\n<sign2:10,10^20,14^0,65535^30,12^40,11^~,~>\n\nTAIL");
    // Pen-down points span x 10..40 and y 10..14: 31 dots (4 bytes) wide, 5 rows high.
    byte[] head = Ascii("HEAD\n\u001Ba\u0001").Concat(new byte[] { 0x1D, 0x76, 0x30, 0x00, 4, 0, 5, 0 }).ToArray();
    Assert.Equal(head, printed.Take(head.Length));
    // The total is the head, plus 5 rows of 4 bytes, plus 7 bytes for ESC a 0 and TAIL.
    Assert.Equal(head.Length + 5 * 4 + 7, printed.Length);
    Assert.Contains(printed.Skip(head.Length).Take(20), b => b != 0);
    Assert.Equal(Ascii("\u001Ba\0TAIL"), printed.Skip(head.Length + 20));
    // With one newline after the tag instead of two, the bytes after the image stay the same.
    printed = PrintRaw("receipt", "HEAD\n<sign2:10,10^20,14^0,65535^30,12^40,11^~,~>\nTAIL");
    Assert.Equal(Ascii("\u001Ba\0TAIL"), printed.Skip(head.Length + 20));
    printed = PrintRaw("receipt", "HEAD\n<sign2:10,10^20,14^0,65535^30,12^40,11^~,~>\n");
    Assert.Equal(Ascii("\u001Ba\0"), printed.Skip(head.Length + 20));
  }

  [Fact]
  public void RawReceiptWithMissingSignatureFile () {
    byte[] printed = PrintRaw("kitchen", "HEAD\n<sign:nobody.png>\nTAIL");
    // The tag becomes two empty lines followed by the file name indented by 15 spaces.
    Assert.Equal(Ascii("HEAD\n\n\n" + new string(' ', 15) + "nobody.png\nTAIL"), printed);
  }

  [Fact]
  public void NoPrinterAnswersFalse () {
    Environment.SetEnvironmentVariable("WINSPOOL_DIR", null);
    // With no spool folder set, even a known printer name answers false, and so does the reg mode
    // for an unknown printer.
    Assert.False(Page.Form.melsalio_print("receipt", "raw", "text"));
    Assert.False(Page.Form.melsalio_print("no such printer", "reg", "text"));
  }
}

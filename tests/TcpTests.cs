/*
 * Calls Gateway.Tcp.Send and SendAsync against peers listening on loopback. It checks replies in
 * plain text and in base64, and ERROR_READ for a silent peer or a refused port. It checks
 * ERROR_CONNECTION when the connect stalls on a full backlog, and a reply delivered through the
 * Melsalio.Callback interface that this class implements.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class TcpTests : Melsalio.Callback {
  private string op, reply;
  private readonly ManualResetEvent called = new ManualResetEvent(false);

  /// <summary>
  /// This keeps the operation name and the first argument, then releases the wait in
  /// SendAsyncAnswersThroughCallback.
  /// </summary>
  void Melsalio.Callback.Callback (string op, object[] args) {
    this.op = op;
    reply = (string) args[0];
    called.Set();
  }

  /// <summary>
  /// A peer on 127.0.0.1 that answers each request with "re:" and the request, or stays silent.
  /// </summary>
  private static string Peer (bool answer) {
    // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    new Thread(() => {
      while (true) {
        var client = listener.AcceptTcpClient();
        var buffer = new byte[100];
        // One Read of at most 100 bytes, and the answer echoes only what that read got.
        int n = client.GetStream().Read(buffer, 0, buffer.Length);
        if (answer) {
          byte[] back = Encoding.ASCII.GetBytes("re:" + Encoding.ASCII.GetString(buffer, 0, n));
          client.GetStream().Write(back, 0, back.Length);
        }
      }
    }) { IsBackground = true }.Start();
    return "127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port;
  }

  [Fact]
  public void SendGivesReplyPlainAndBase64 () {
    string url = Peer(true);
    Assert.Equal("re:ping", Gateway.Tcp.Send(url, "ping", false));
    // With the base64 flag set, the request is given in base64 and the reply comes back in base64.
    string reply = Gateway.Tcp.Send(url + "|2000", Convert.ToBase64String(new byte[] { 1, 2, 3 }), true);
    // The reply is the bytes of "re:" followed by the raw bytes 1, 2, 3.
    Assert.Equal(new byte[] { (byte) 'r', (byte) 'e', (byte) ':', 1, 2, 3 }, Convert.FromBase64String(reply));
  }

  [Fact]
  public void SendErrors () {
    Assert.Equal("ERROR_READ", Gateway.Tcp.Send(Peer(false) + "|300", "ping", false));
    var closed = new TcpListener(IPAddress.Loopback, 0);
    closed.Start();
    string refused = "127.0.0.1:" + ((IPEndPoint) closed.LocalEndpoint).Port;
    closed.Stop();
    // A refused connection also gives ERROR_READ, not ERROR_CONNECTION.
    Assert.Equal("ERROR_READ", Gateway.Tcp.Send(refused, "ping", false));
    // A listener that never accepts: once its backlog is full, a connect hangs past the 3 s wait.
    var full = new TcpListener(IPAddress.Loopback, 0);
    // A backlog of 1 and four connects, each waited on for up to 500 ms, fill the queue before
    // Send tries.
    full.Start(1);
    var held = new List<TcpClient>();
    for (int i = 0; i < 4; i++) {
      var client = new TcpClient();
      client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint) full.LocalEndpoint).Port).Wait(500);
      held.Add(client);
    }
    Assert.Equal("ERROR_CONNECTION", Gateway.Tcp.Send("127.0.0.1:" + ((IPEndPoint) full.LocalEndpoint).Port, "ping", false));
    full.Stop();
  }

  [Fact]
  public void SendAsyncAnswersThroughCallback () {
    // The operation name passed in is the one the callback receives.
    Gateway.Tcp.SendAsync(Peer(true), "ping", this, "gw_tcp");
    Assert.True(called.WaitOne(5000));
    Assert.Equal("gw_tcp", op);
    Assert.Equal("re:ping", reply);
  }
}

/*
 * Runs a Tdsp server and client on loopback: it picks a free port, starts the server, connects the
 * client and sends one PING frame. The server handler replies with a PONG that reuses the request
 * header. The client handler completes a TaskCompletionSource on the first reply, which the main
 * flow awaits for up to five seconds before stopping both and exiting with 0 or 1.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Channels;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

// A Tdsp server and a Tdsp client on this machine: the client sends one message, the server
// answers it, then both stop.
var listener = new TcpListener(IPAddress.Loopback, 0);
// Port 0 lets the OS choose a free port; the listener stops again at once so the server can bind
// that port.
listener.Start();
int port = ((IPEndPoint)listener.LocalEndpoint).Port;
listener.Stop();

var server = new TdspTcpServerChannel { Port = port, HexDumpDecoderBuffer = HexDumpType.Hex, Logger = new CiuLogger() };
server.ChannelHandler = new ServerHandler(server);
server.Initialize();
await server.StartAsync();

var clientHandler = new ClientHandler();
var client = new TdspTcpClientChannel { Host = "127.0.0.1", Port = port, HexDumpDecoderBuffer = HexDumpType.Hex, ChannelHandler = clientHandler, Logger = new CiuLogger() };
client.Initialize();
await client.StartAsync();

// With a 4-byte body the length field is written as 6 + 4 = 10, the size of the whole frame.
await client.SendMessageAsync(new TdspMsg { Header = new byte[] { 0x54, 0x44, 0x01, 0x00 }, Body = Encoding.ASCII.GetBytes("PING") });
// WhenAny returns whichever task finishes first, so comparing it with Answer.Task below tells a
// reply from the timeout.
Task answered = await Task.WhenAny(clientHandler.Answer.Task, Task.Delay(5000));

await client.StopAsync();
await server.StopAsync();
Console.WriteLine(answered == clientHandler.Answer.Task ? "Done." : "No answer.");
return answered == clientHandler.Answer.Task ? 0 : 1;

class ServerHandler : ITcpServerChannelHandler
{
    private readonly TcpServerChannel m_Server;

    public ServerHandler(TcpServerChannel server)
    {
        m_Server = server;
    }

    public void ServerStart() => Console.WriteLine("Server started.");

    public void ServerStop() => Console.WriteLine("Server stopped.");

    public void ChannelActive(IChannelHandlerContext context) => Console.WriteLine("Server: client connected.");

    public void ChannelInactive(IChannelHandlerContext context) => Console.WriteLine("Server: client closed.");

    public void ChannelReceive(IChannelHandlerContext context, object message)
    {
        var request = (TdspMsg)message;
        Console.WriteLine("Server received: " + Encoding.ASCII.GetString(request.Body));
        var answer = new TdspMsg { Header = request.Header, Body = Encoding.ASCII.GetBytes("PONG") };
        // The send is not awaited, so ChannelReceive returns at once; the channel id picks the
        // connection that sent the request.
        _ = m_Server.SendMessageAsync(context.Channel.Id, answer);
    }

    public bool ChannelException(IChannelHandlerContext context, Exception exception) => false;
}

class ClientHandler : ITcpClientChannelHandler
{
    public TaskCompletionSource<TdspMsg> Answer { get; } = new TaskCompletionSource<TdspMsg>();

    public void ChannelActive(IChannelHandlerContext context) => Console.WriteLine("Client connected.");

    public void ChannelInactive(IChannelHandlerContext context) => Console.WriteLine("Client closed.");

    public void ChannelReceive(IChannelHandlerContext context, object message)
    {
        var answer = (TdspMsg)message;
        Console.WriteLine("Client received: " + Encoding.ASCII.GetString(answer.Body));
        // TrySetResult keeps a second reply from throwing, since the task can complete only once.
        Answer.TrySetResult(answer);
    }

    public bool ChannelException(IChannelHandlerContext context, Exception exception) => false;
}

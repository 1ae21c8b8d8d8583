/*
 * Shared helpers for the channel tests: free loopback ports, polling with a deadline, frame
 * building, and socket reads bounded by a 5 s timeout. ChannelTests starts channels the way a
 * caller does and collects a stop action for each, run in order by xUnit's DisposeAsync.
 * TcpRecorder and MqRecorder implement the handler interfaces and record every callback with
 * Interlocked counters and concurrent queues, so a test can poll them while callbacks come in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DotNetty.Transport.Channels;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using Xunit;

namespace DRAVEVIA.CIU.Channels.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// Binding port 0 lets the OS choose an unused port; the listener is stopped before
        /// returning, so the port is free but not reserved.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls until the condition holds or the deadline passes.
        /// </summary>
        public static async Task<bool> Eventually(Func<bool> condition, int timeoutMilliseconds = 5000)
        {
            // The condition is checked before the first delay, so a true condition returns at
            // once; otherwise it is polled every 20 ms until the deadline, 5000 ms by default.
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    return false;
                }

                await Task.Delay(20);
            }

            return true;
        }

        /// <summary>
        /// A frame: 4 header bytes, the big-endian length of the whole frame, then the body.
        /// </summary>
        public static byte[] Frame(byte[] header, byte[] body)
        {
            // The length counts the 6 header and length bytes plus the body; a 1-byte body gives
            // 7, stored as bytes 0x00 and 0x07, and only its low 16 bits are kept.
            int length = 6 + body.Length;
            byte[] frame = new byte[6 + body.Length];
            header.CopyTo(frame, 0);
            frame[4] = (byte)(length >> 8);
            frame[5] = (byte)length;
            body.CopyTo(frame, 6);
            return frame;
        }

        public static async Task<TcpClient> ConnectPeer(int port)
        {
            var peer = new TcpClient();
            await peer.ConnectAsync(IPAddress.Loopback, port);
            return peer;
        }

        public static async Task<byte[]> ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            using var timeout = new CancellationTokenSource(5000);
            // ReadExactlyAsync fails if the stream ends before count bytes arrive, and the token
            // cancels the wait after 5 s.
            await stream.ReadExactlyAsync(buffer, timeout.Token);
            return buffer;
        }

        /// <summary>
        /// True once the peer has closed the socket.
        /// </summary>
        public static async Task<bool> IsClosedByPeer(NetworkStream stream)
        {
            using var timeout = new CancellationTokenSource(5000);
            try
            {
                // A read of 0 bytes means the peer closed; an IOException such as a reset also
                // counts as closed, while data arriving instead gives false.
                return await stream.ReadAsync(new byte[1], timeout.Token) == 0;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Starts channels as a caller does and stops every one of them after each test, passed or failed.
    /// </summary>
    public abstract class ChannelTests : IAsyncLifetime
    {
        private readonly List<Func<Task>> m_Stops = new List<Func<Task>>();

        /// <summary>
        /// Fills in a free port (when none is set), a hex dump of what arrives, the handler and a logger.
        /// </summary>
        protected async Task<T> StartServer<T>(T server, TcpRecorder handler) where T : TcpServerChannel
        {
            // A port already set by the test is kept, so a server can be started on a known port.
            server.Port = server.Port == 0 ? TestSupport.FreePort() : server.Port;
            server.HexDumpDecoderBuffer = HexDumpType.Hex;
            server.ChannelHandler = handler;
            server.Logger = new CiuLogger();
            // The stop is registered before Initialize and StartAsync, so a channel whose start
            // fails or throws is still stopped after the test.
            m_Stops.Add(server.StopAsync);
            server.Initialize();
            await server.StartAsync();
            return server;
        }

        protected async Task<T> StartClient<T>(T client, int port, TcpRecorder handler) where T : TcpClientChannel
        {
            client.Host = "127.0.0.1";
            client.Port = port;
            client.HexDumpDecoderBuffer = HexDumpType.Hex;
            client.ChannelHandler = handler;
            client.Logger = new CiuLogger();
            m_Stops.Add(client.StopAsync);
            client.Initialize();
            await client.StartAsync();
            return client;
        }

        /// <summary>
        /// Starts the client against a plain socket listener and returns the accepted peer.
        /// </summary>
        protected async Task<TcpClient> StartClientWithPeer(TcpClientChannel client, TcpRecorder handler)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Stopping the listener is synchronous, so it is wrapped in a task to fit the stop
            // list.
            m_Stops.Add(() => Task.Run(listener.Stop));
            await StartClient(client, ((IPEndPoint)listener.LocalEndpoint).Port, handler);
            // The client's connection waits in the listener's backlog, so accepting after the
            // client has started still returns it.
            return await listener.AcceptTcpClientAsync();
        }

        /// <summary>
        /// Registers a stop for a channel started without these helpers.
        /// </summary>
        protected void StopAfterTest(Func<Task> stop) => m_Stops.Add(stop);

        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>
        /// Runs the stops one after another in registration order, awaiting each before the next.
        /// </summary>
        public async Task DisposeAsync()
        {
            foreach (Func<Task> stop in m_Stops)
            {
                await stop();
            }
        }
    }

    /// <summary>
    /// Records what a TCP server or client channel hands to its handler.
    /// </summary>
    public class TcpRecorder : ITcpServerChannelHandler, ITcpClientChannelHandler
    {
        public int Starts;
        public int Stops;
        public int Inactives;
        public ConcurrentQueue<IChannelId> Clients = new ConcurrentQueue<IChannelId>();
        public ConcurrentQueue<object> Received = new ConcurrentQueue<object>();
        public ConcurrentQueue<Exception> Exceptions = new ConcurrentQueue<Exception>();
        /// <summary>
        /// Returned from ChannelException; the tests expect true to keep the link open and false to
        /// close it.
        /// </summary>
        public bool KeepOnException = true;
        public bool ThrowOnServerStart;

        public void ServerStart()
        {
            // The start is counted before the optional throw, so a failing start still shows in
            // Starts.
            Interlocked.Increment(ref Starts);
            if (ThrowOnServerStart)
            {
                throw new InvalidOperationException("Handler fails.");
            }
        }

        public void ServerStop() => Interlocked.Increment(ref Stops);

        /// <summary>
        /// One id per connection that becomes active, in order of arrival.
        /// </summary>
        public void ChannelActive(IChannelHandlerContext context) => Clients.Enqueue(context.Channel.Id);

        public void ChannelInactive(IChannelHandlerContext context) => Interlocked.Increment(ref Inactives);

        public void ChannelReceive(IChannelHandlerContext context, object message) => Received.Enqueue(message);

        public bool ChannelException(IChannelHandlerContext context, Exception exception)
        {
            Exceptions.Enqueue(exception);
            return KeepOnException;
        }
    }

    public class MqRecorder : IMqClientChannelHandler
    {
        public int Actives;
        public int Inactives;
        /// <summary>
        /// Each entry pairs the topic with the message as received, either a byte array or a
        /// string.
        /// </summary>
        public ConcurrentQueue<(string Topic, object Message)> Received = new ConcurrentQueue<(string, object)>();
        public ConcurrentQueue<Exception> Exceptions = new ConcurrentQueue<Exception>();
        public bool ThrowOnReceive;
        public bool KeepOnException = true;

        public void ChannelActive() => Interlocked.Increment(ref Actives);

        public void ChannelInactive() => Interlocked.Increment(ref Inactives);

        public void ChannelReceive(string topic, byte[] message) => Receive(topic, message);

        public void ChannelReceive(string topic, string message) => Receive(topic, message);

        public bool ChannelException(Exception exception)
        {
            Exceptions.Enqueue(exception);
            return KeepOnException;
        }

        private void Receive(string topic, object message)
        {
            // The throw comes before the enqueue, so a failing receive records nothing.
            if (ThrowOnReceive)
            {
                throw new InvalidOperationException("Handler fails.");
            }

            Received.Enqueue((topic, message));
        }
    }
}

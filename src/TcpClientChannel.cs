/*
 * Abstract base for a DotNetty TCP client that keeps one connection to Host and Port. Initialize
 * builds the bootstrap with the pipeline handler a subclass returns from InitPipeline, StartAsync
 * makes the first connection, ReconnectAsync is polled to retry, and StopAsync closes the
 * connection and shuts down the event loop group. As an ITcpClientChannelEvent it receives
 * pipeline callbacks, logs them and forwards them to ChannelHandler. A lock plus the volatile
 * m_IsConnectHandling flag keeps connect and close from overlapping, and IsConnected reports false
 * while either runs.
 */
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using System;
using System.Net;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;

namespace DRAVEVIA.CIU.Channels
{
    public abstract class TcpClientChannel : ITcpClientChannelEvent
    {
        private readonly object m_ConnectLocker = new object();

        /// <summary>
        /// Set to null by ShutdownAsync; StopAsync treats null as not started or already stopped.
        /// </summary>
        private MultithreadEventLoopGroup m_Group = null;
        private Bootstrap m_Bootstrap = null;
        private IChannel m_Channel = null;
        /// <summary>
        /// Reset to 0 after a successful connect, so a nonzero value means the last attempt failed;
        /// ReconnectAsync uses this to choose which wait applies.
        /// </summary>
        private int m_ConnectCount = 0;
        private volatile bool m_IsConnectHandling = false;

        protected abstract IChannelHandler InitPipeline();

        public string Host { get; set; }

        public int Port { get; set; }

        public int ReaderIdleTime { get; set; }

        public int WriterIdleTime { get; set; }

        public int AllIdleTime { get; set; }

        public int ReconnectInterval { get; set; }

        public HexDumpType HexDumpEncoderBuffer { get; set; }

        public HexDumpType HexDumpDecoderBuffer { get; set; }

        public ITcpClientChannelHandler ChannelHandler { get; set; }

        /// <summary>
        /// Stamped when each connect attempt ends and when the channel goes inactive;
        /// ReconnectAsync measures its waits from it.
        /// </summary>
        public DateTime ConnectTime { get; private set; } = DateTime.MinValue;

        public CiuLogger Logger { get; set; }

        #region IChannel 成员

        public void Initialize()
        {
            m_Group = new MultithreadEventLoopGroup();
            m_Bootstrap = new Bootstrap();
            // Host must be an IP literal because IPAddress.Parse does not resolve names. The one
            // handler from InitPipeline is added to every new connection's pipeline, so it must be
            // sharable or a channel initializer.
            _ = m_Bootstrap.Group(m_Group).
                Channel<TcpSocketChannel>().
                Option(ChannelOption.TcpNodelay, true).
                RemoteAddress(new IPEndPoint(IPAddress.Parse(Host), Port)).
                Handler(InitPipeline());
        }

        public async Task StartAsync()
        {
            await ConnectAsync();
        }

        /// <summary>
        /// 关闭通道
        /// </summary>
        public async Task StopAsync()
        {
            if (m_Group == null)
            {
                return;
            }

            try
            {
                await DisconnectAsync();
            }
            finally
            {
                // In finally so the event loop threads are shut down even when closing the
                // connection throws.
                await ShutdownAsync();
            }
        }

        /// <summary>
        /// 通道是否已经连接
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            // While a connect or close is running this reports false; otherwise it reflects the
            // channel's Active state.
            if (m_IsConnectHandling)
            {
                return false;
            }

            if (m_Channel == null)
            {
                return false;
            }

            return m_Channel.Active;
        }
        #endregion 通道 方法

        #region 事件处理

        /// <summary>
        /// 内部异步连接
        /// </summary>
        /// <returns></returns>
        private async Task ConnectAsync()
        {
            // Check and flag set share one lock, so a concurrent second caller returns at once
            // instead of starting a parallel connect.
            lock (m_ConnectLocker)
            {
                if (IsConnected())
                {
                    return;
                }

                if (m_IsConnectHandling)
                {
                    return;
                }

                m_IsConnectHandling = true;
            }

            Logger.Info($"Tcp client try connect {m_ConnectCount++}.");

            try
            {
                m_Channel = await m_Bootstrap.ConnectAsync();
                m_ConnectCount = 0;
                Logger.Info($"Tcp client({m_Channel.Id?.AsShortText()}) connected.");
            }
            catch (Exception ex)
            {
                Logger.Error("Tcp client connect fail.", ex);
                await DisconnectAsync();
            }
            finally
            {
                // Runs on success and failure, so the reconnect wait after a failed attempt counts
                // from its end.
                ConnectTime = DateTime.Now;
                m_IsConnectHandling = false;
            }
        }

        /// <summary>
        /// 内部异步关闭
        /// </summary>
        public async Task DisconnectAsync()
        {
            lock (m_ConnectLocker)
            {
                if (m_Channel == null)
                {
                    return;
                }

                if (m_IsConnectHandling)
                {
                    return;
                }

                m_IsConnectHandling = true;
            }

            // Starts empty so the log lines below still work if reading the Id throws.
            string channelId = string.Empty;
            try
            {
                channelId = m_Channel.Id?.AsShortText();
                await m_Channel.CloseAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Tcp client({channelId}) close fail.", ex);
            }
            finally
            {
                Logger.Info($"Tcp client({channelId}) closed.");
                // The reference is dropped even when closing failed, so the next ConnectAsync
                // starts from a new channel.
                m_Channel = null;
                m_IsConnectHandling = false;
            }
        }

        /// <summary>
        /// 通道异步重连接
        /// </summary>
        public async Task ReconnectAsync()
        {
            if (m_IsConnectHandling)
            {
                return;
            }

            if (IsConnected())
            {
                return;
            }

            if (ReconnectInterval <= 0)
            {
                return;
            }

            // Example with ReconnectInterval 5000: after a failed attempt m_ConnectCount is at
            // least 1, so a call 3000 ms later returns; after a working connection drops, the
            // count is 0 and only GlobalSettings.MinTcpClientReconnectInterval applies.
            double elapse = (DateTime.Now - ConnectTime).TotalMilliseconds;
            if ((m_ConnectCount != 0) && (elapse < ReconnectInterval))
            {
                return;
            }

            if (elapse < GlobalSettings.MinTcpClientReconnectInterval)
            {
                return;
            }

            await ConnectAsync();
        }

        private async Task ShutdownAsync()
        {
            try
            {
                // 100 ms quiet period and a 1 second timeout; shutdown errors are only logged
                // because the group is dropped in any case.
                await m_Group.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1));
            }
            catch (Exception ex)
            {
                Logger.Debug("Tcp client event loop shutdown fail.", ex);
            }
            finally
            {
                m_Group = null;
                Logger.Info("Tcp client event loop shutdown.");
            }
        }

        public void OnChannelActive(IChannelHandlerContext context)
        {
            Logger.Info($"Channel {context.Channel.Id.AsShortText()} active.");
            ChannelHandler.ChannelActive(context);
        }

        public void OnChannelInactive(IChannelHandlerContext context)
        {
            Logger.Info($"Channel {context.Channel.Id.AsShortText()} inactive.");
            // Restamping here makes the reconnect wait count from the moment the link dropped.
            ConnectTime = DateTime.Now;
            try
            {
                ChannelHandler.ChannelInactive(context);
            }
            catch (Exception ex)
            {
                Logger.Warn("Channel inactive handler fail.", ex);
            }
        }

        public void OnChannelReceive(IChannelHandlerContext context, object message)
        {
            ChannelHandler.ChannelReceive(context, message);
        }

        /// <summary>
        /// Any of the three idle states closes the connection; the state is logged before closing.
        /// </summary>
        public void OnChannelIdle(IChannelHandlerContext context, IdleStateEvent idle)
        {
            Logger.Warn($"Channel {context.Channel?.Id?.AsShortText()} idle timeout:{idle.State}-{idle.First}.");
            if (idle.State == IdleState.WriterIdle)
            {
                context.CloseAsync();
                return;
            }

            if (idle.State == IdleState.ReaderIdle)
            {
                context.CloseAsync();
                return;
            }

            if (idle.State == IdleState.AllIdle)
            {
                context.CloseAsync();
                return;
            }
        }

        public void OnExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            Logger.Warn($"Channel {context.Channel.Id.AsShortText()} exception caught.", exception);
            try
            {
                // If the handler returns true the connection stays open; if it returns false or
                // throws, the connection is closed.
                if (ChannelHandler.ChannelException(context, exception))
                {
                    Logger.Info("Channel exception is successfully handled.");
                    return;
                }

                context.CloseAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn("Channel exception handle fail.", ex);
                context.CloseAsync();
            }
        }

        public async Task SendMessageAsync(object message)
        {
            // Throws during a connect or close as well as when the channel is missing or inactive.
            if (!IsConnected())
            {
                throw new ChannelNotActiveException("Channel is not connected.");
            }

            await m_Channel.WriteAndFlushAsync(message);
        }
        #endregion
    }
}

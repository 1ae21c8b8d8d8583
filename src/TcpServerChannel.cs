/*
 * Runs a DotNetty TCP listener whose per-connection pipelines come from a subclass through
 * InitBootstrap, and tracks every accepted connection in one channel group. Initialize picks the
 * transport and builds the event loop groups and the bootstrap. StartAsync binds the port,
 * CloseServerAsync closes all clients and then the listener, and StopAsync also shuts the event
 * loops down. Start and close both set m_IsStartHandling under m_StartLocker, so they never run at
 * once, and IsStarted reports false while either is running. Pipeline events arrive through the
 * ITcpServerChannelEvent methods, which log, forward to ChannelHandler and keep the client group
 * current.
 */
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Groups;
using DotNetty.Transport.Channels.Sockets;
using DotNetty.Transport.Libuv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// TcpServerChannel接口定义
    /// </summary>
    public abstract class TcpServerChannel : ITcpServerChannelEvent
    {
        /// <summary>
        /// Boss event loop.
        /// </summary>
        private IEventLoopGroup m_BossGroup;

        /// <summary>
        /// Work event loop.
        /// </summary>
        private IEventLoopGroup m_WorkerGroup;

        /// <summary>
        /// Server bootstrap.
        /// </summary>
        protected ServerBootstrap m_Bootstrap;
        /// <summary>
        /// Listening channel returned by BindAsync; null until a bind succeeds and again after
        /// CloseServerAsync.
        /// </summary>
        private IChannel m_BoundChannel;
        /// <summary>
        /// Makes the check-and-set of m_IsStartHandling atomic in StartServerAsync and
        /// CloseServerAsync.
        /// </summary>
        private readonly object m_StartLocker = new object();
        /// <summary>
        /// Time the last start attempt finished, whether it succeeded or failed; RestartAsync
        /// spaces its retries from it, and MinValue lets the first retry through.
        /// </summary>
        private DateTime m_StartTime = DateTime.MinValue;

        /// <summary>
        /// Client channels group.
        /// </summary>
        private IChannelGroup m_ClientGroup;
        /// <summary>
        /// Number of start attempts since the last success, shown in the log only; a success resets
        /// it to 0.
        /// </summary>
        private int m_StartCount = 0;
        /// <summary>
        /// True while a start or close is running; other starts, closes and restarts then return
        /// early, and IsStarted reports false.
        /// </summary>
        private volatile bool m_IsStartHandling = false;

        /// <summary>
        /// TCP服务器端口
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 是否启用高性能eventloop.
        /// </summary>
        public bool UseLibuv { get; set; }

        /// <summary>
        /// 内部缓冲区大小.
        /// </summary>
        public int BufferSize { get; set; }

        /// <summary>
        /// 读超时时间(秒).
        /// </summary>
        public int ReaderIdleTime { get; set; }

        /// <summary>
        /// 写超时时间(秒).
        /// </summary>
        public int WriterIdleTime { get; set; }

        /// <summary>
        /// 读写超时时间(秒).
        /// </summary>
        public int AllIdleTime { get; set; }

        /// <summary>
        /// 监听间隔(毫秒).
        /// </summary>
        public int RelistenInterval { get; set; }

        /// <summary>
        /// 收发缓存内容是否需要转换为16进制输出.
        /// </summary>
        public HexDumpType HexDumpEncoderBuffer { get; set; }

        /// <summary>
        /// 收发缓存内容是否需要转换为16进制输出.
        /// </summary>
        public HexDumpType HexDumpDecoderBuffer { get; set; }

        /// <summary>
        /// TCP服务器事件处理.
        /// </summary>
        public ITcpServerChannelHandler ChannelHandler { get; set; }

        /// <summary>
        /// Logger service
        /// </summary>
        public CiuLogger Logger { get; set; }

        /// <summary>
        /// 初始化.
        /// </summary>
        public void Initialize()
        {
            // With Libuv, the dispatcher group accepts connections and the worker group is built
            // on top of it; otherwise a one-thread group accepts connections and a default-sized
            // group serves them.
            if (UseLibuv)
            {
                var dispatcher = new DispatcherEventLoopGroup();
                m_BossGroup = dispatcher;
                m_WorkerGroup = new WorkerEventLoopGroup(dispatcher);
            }
            else
            {
                m_BossGroup = new MultithreadEventLoopGroup(1);
                m_WorkerGroup = new MultithreadEventLoopGroup();
            }

            // StopAsync shuts these groups down, so Initialize must run again to build a usable
            // set and bootstrap before another start.
            m_Bootstrap = new ServerBootstrap();
            m_Bootstrap.Group(m_BossGroup, m_WorkerGroup);

            // The channel type has to match the transport of the groups: the Libuv server channel
            // for Libuv loops, the socket channel for multithread loops.
            if (UseLibuv)
            {
                m_Bootstrap.Channel<DotNetty.Transport.Libuv.TcpServerChannel>();
            }
            else
            {
                m_Bootstrap.Channel<TcpServerSocketChannel>();
            }

            // Runs last, so the subclass adds options and handlers to a bootstrap whose groups and
            // channel type are already set.
            InitBootstrap();
        }

        /// <summary>
        /// 开始TCP服务
        /// </summary>
        public async Task StartAsync()
        {
            await StartServerAsync();
        }

        /// <summary>
        /// 停止TCP服务
        /// </summary>
        public async Task StopAsync()
        {
            // A null boss group means Initialize never ran or an earlier StopAsync already
            // finished, so a repeated stop does nothing.
            if (m_BossGroup == null)
            {
                return;
            }

            // If a start holds m_IsStartHandling, CloseServerAsync returns at once; the finally
            // still shuts the groups down, and it does so even when closing throws.
            try
            {
                await CloseServerAsync();
            }
            finally
            {
                //关闭EventLoopGroup,释放所有的资源
                await ShutdownAsync();
            }
        }

        /// <summary>
        /// 是否已经启动?
        /// </summary>
        public bool IsStarted()
        {
            // Reports started only when no start or close is in progress and the bound listener is
            // still active.
            if (m_IsStartHandling)
            {
                return false;
            }

            if (m_BoundChannel == null)
            {
                return false;
            }

            return m_BoundChannel.Active;
        }

        #region ServerChannel相关接口

        /// <summary>
        /// 启动服务
        /// </summary>
        private async Task StartServerAsync()
        {
            // The checks and the flag set happen together so two concurrent starts cannot both
            // reach BindAsync. The bind runs after the lock because await is not allowed inside a
            // lock statement.
            lock (m_StartLocker)
            {
                if (IsStarted())
                {
                    return;
                }

                if (m_IsStartHandling)
                {
                    return;
                }

                m_IsStartHandling = true;
            }

            try
            {
                // After two failed attempts, the next try logs 2.
                Logger.Info(string.Format("Tcp server try start {0}.", m_StartCount++));
                m_BoundChannel = await m_Bootstrap.BindAsync(Port);
                // ServerStart runs only after a successful bind; if it throws, the catch closes
                // the listener that was just bound.
                ChannelHandler.ServerStart();
                m_StartCount = 0;
                Logger.Info("Tcp server(" + m_BoundChannel.Id?.AsShortText() + ") started.");
            }
            catch (Exception e)
            {
                Logger.Error("Tcp server start fail.", e);
                // Releases the flag first so CloseServerAsync closes a channel that did bind; if
                // m_BoundChannel is null it returns at once.
                m_IsStartHandling = false;
                await CloseServerAsync();
            }
            finally
            {
                // Each attempt stamps m_StartTime here, which sets when RestartAsync may try
                // again.
                m_StartTime = DateTime.Now;
                m_IsStartHandling = false;
            }
        }

        /// <summary>
        /// 关闭服务
        /// </summary>
        public async Task CloseServerAsync()
        {
            // Returns without closing while a start or another close is in progress.
            lock (m_StartLocker)
            {
                // With nothing bound there is nothing to close, and ChannelHandler.ServerStop is
                // not reported.
                if (m_BoundChannel == null)
                {
                    return;
                }

                if (m_IsStartHandling)
                {
                    return;
                }

                m_IsStartHandling = true;
            }

            // Clients are closed before the listener. A failure here is only logged, so the
            // listener is still closed.
            try
            {
                //先关闭所有通道
                await CloseAllClientAsync();
            }
            catch (Exception e)
            {
                Logger.Warn("Tcp server close all clients fail.", e);
            }

            // Starts empty so the log lines still work if reading the Id throws.
            string boundChannelId = string.Empty;
            try
            {
                //关闭服务端监听通道
                boundChannelId = m_BoundChannel.Id?.AsShortText();
                await m_BoundChannel.CloseAsync();
            }
            catch (Exception e)
            {
                Logger.Error("Tcp server(" + boundChannelId + ") close fail.", e);
            }
            finally
            {
                // Runs even when CloseAsync failed: the reference is dropped, the flag is released
                // and ServerStop is reported.
                m_BoundChannel = null;
                m_IsStartHandling = false;

                ChannelHandler.ServerStop();
                Logger.Info("Tcp server(" + boundChannelId + ") closed.");
            }
        }

        /// <summary>
        /// 关闭EventLoopGroup,释放所有的资源
        /// </summary>
        private async Task ShutdownAsync()
        {
            try
            {
                // Both groups shut down in parallel, each with a 100 ms quiet period and a 1 s
                // timeout; a failure is only logged at debug level.
                await Task.WhenAll(
                    m_BossGroup.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1)),
                    m_WorkerGroup.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1))
                );
            }
            catch (Exception e)
            {
                Logger.Debug("Tcp server event loop shutdown fail.", e);
            }
            finally
            {
                // Nulling the groups is what turns a later StopAsync into a no-op.
                m_BossGroup = null;
                m_WorkerGroup = null;
                Logger.Info("Tcp server event loop shutdown.");
            }
        }

        /// <summary>
        /// 关闭所有连接
        /// </summary>
        public async Task CloseAllClientAsync()
        {
            // Local copy of the lazily created group; null means no client has connected yet.
            IChannelGroup group = m_ClientGroup;
            if (group == null)
            {
                return;
            }

            try
            {
                await group.CloseAsync();
            }
            catch (Exception e)
            {
                Logger.Warn("Close all client channels fail.", e);
            }
            finally
            {
                // Runs even if closing failed, so the group ends up empty; the group object itself
                // is kept for later connections.
                group.Clear();
            }
        }

        /// <summary>
        /// 断开一个指定的连接
        /// </summary>
        public async Task CloseClientAsync(IChannelId id)
        {
            IChannelGroup group = m_ClientGroup;
            if (group == null)
            {
                return;
            }

            // Unknown or already inactive ids are ignored without error; a closed channel leaves
            // the group through OnChannelInactive.
            IChannel channel = group.Find(id);
            if (channel == null)
            {
                return;
            }

            if (!channel.Active)
            {
                return;
            }

            await channel.CloseAsync();
        }

        /// <summary>
        /// 重新监听.
        /// </summary>
        public async Task RestartAsync()
        {
            // These checks run without the lock; StartServerAsync repeats them under it.
            if (m_IsStartHandling)
            {
                return;
            }

            if (IsStarted())
            {
                return;
            }

            //非自动启动
            if (RelistenInterval <= 0)
            {
                return;
            }

            //时间限制
            if ((DateTime.Now - m_StartTime).TotalMilliseconds < RelistenInterval)
            {
                return;
            }

            // Reached only when the server is stopped and idle, RelistenInterval is positive, and
            // that many milliseconds have passed since the last attempt. For example, with 5000 a
            // call 3 s after the last attempt returns, while one 6 s after it starts.
            await StartAsync();
        }

        #endregion

        #region TcpServerChannelHandler相关接口

        /// <summary>
        /// ChannelActive事件处理.
        /// </summary>
        public void OnChannelActive(IChannelHandlerContext context)
        {
            string channelId = context.Channel.Id.AsShortText();
            // Empty when the remote address is not an IP endpoint.
            string remoteAddr = (context.Channel.RemoteAddress as IPEndPoint)?.ToString() ?? string.Empty;
            Logger.Info("Channel " + channelId + "-" + remoteAddr + " try connect.");

            // The user handler sees the connection before it joins the group; if it throws, the
            // channel is never added, so SendMessageAsync and BrowserClient will not find it.
            ChannelHandler.ChannelActive(context);

            IChannelGroup group = m_ClientGroup;
            if (group == null)
            {
                // Double-checked creation under lock(this) makes the group exactly once, bound to
                // the executor of the first connection that arrives.
                lock (this)
                {
                    if (m_ClientGroup == null)
                    {
                        m_ClientGroup = new DefaultChannelGroup(context.Executor);
                    }

                    group = m_ClientGroup;
                }
            }

            group.Add(context.Channel);
            Logger.Info("Channel " + channelId + " added.");
        }

        /// <summary>
        /// ChannelInactive事件处理.
        /// </summary>
        public void OnChannelInactive(IChannelHandlerContext context)
        {
            string channelId = context.Channel.Id.AsShortText();
            Logger.Info("Channel " + channelId + " inactive.");

            try
            {
                // A failing handler is only logged, so the channel is still removed from the
                // group.
                ChannelHandler.ChannelInactive(context);
            }
            catch (Exception e)
            {
                Logger.Warn("Channel " + channelId + " inactive handler fail, " + e.Message + ".");
            }

            // m_ClientGroup is still null when the first ChannelActive handler threw before
            // creating it.
            if (m_ClientGroup?.Remove(context.Channel) == true)
            {
                Logger.Info("Channel " + channelId + " removed.");
            }
        }

        /// <summary>
        /// ChannelReceive事件处理.
        /// </summary>
        public void OnChannelReceive(IChannelHandlerContext context, object message)
        {
            // SimpleChannelInboundHandler releases a reference-counted message once ChannelRead0
            // returns, so a handler that keeps such a message must retain it.
            ChannelHandler.ChannelReceive(context, message);
        }

        /// <summary>
        /// OnChannelIdle事件处理.
        /// </summary>
        public void OnChannelIdle(IChannelHandlerContext context, IdleStateEvent idle)
        {
            // Any of the three idle kinds closes the connection without awaiting the close; the
            // ChannelInactive that follows removes it from the group.
            Logger.Info(string.Format("Channel {0} idle timeout:{1}-{2}.", context.Channel?.Id?.AsShortText(), idle.State, idle.First));
            //读超时
            if (idle.State == IdleState.ReaderIdle)
            {
                //信号收不到.
                context.CloseAsync();
            }
            //写超时
            else if (idle.State == IdleState.WriterIdle)
            {
                //信号没法发.
                context.CloseAsync();
            }
            //读写超时
            else if (idle.State == IdleState.AllIdle)
            {
                context.CloseAsync();
            }
        }

        /// <summary>
        /// OnExceptionCaught事件处理.
        /// </summary>
        public void OnExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            Logger.Warn("Channel " + context.Channel?.Id?.AsShortText() + " exception caught.", exception);
            try
            {
                // ChannelException returns true to keep the connection; a false result or an
                // exception from it closes the connection.
                if (ChannelHandler.ChannelException(context, exception))
                {
                    Logger.Warn("Channel exception is successfully handled.");
                }
                else
                {
                    context.CloseAsync();
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Channel exception handle fail.", e);
                context.CloseAsync();
            }
        }

        /// <summary>
        /// 发送消息到指定的通道.
        /// </summary>
        public async Task SendMessageAsync(IChannelId id, object message)
        {
            // Three cases throw ChannelNotActiveException, each with its own message: no client
            // has connected yet, the id is not in the group, or the channel is no longer active.
            IChannelGroup group = m_ClientGroup;
            if (group == null)
            {
                throw new ChannelNotActiveException("Channel " + id.AsShortText() + " is not added 0.");
            }

            IChannel channel = group.Find(id);
            if (channel == null)
            {
                throw new ChannelNotActiveException("Channel " + id.AsShortText() + " is not added.");
            }

            if (!channel.Active)
            {
                throw new ChannelNotActiveException("Channel " + id.AsShortText() + " is not active.");
            }

            // The message leaves through the pipeline's encoder, and the task completes when the
            // write and flush finish.
            await channel.WriteAndFlushAsync(message);
        }

        /// <summary>
        /// 发现客户端连接.
        /// </summary>
        public List<string> BrowserClient()
        {
            List<string> clients = new List<string>();
            IChannelGroup group = m_ClientGroup;
            if (group == null)
            {
                return clients;
            }

            // ToArray takes a snapshot, so connections joining or leaving during the loop do not
            // disturb it; each entry is the short id, a hyphen and the remote address.
            foreach (IChannel channel in group.ToArray())
            {
                clients.Add(string.Format("{0}-{1}", channel.Id.AsShortText(), channel.RemoteAddress));
            }

            return clients;
        }

        #endregion

        #region 初始化Bootstrap，由具体实现类实现具体的协议处理.

        /// <summary>
        /// 初始化Server Bootstrap
        /// </summary>
        protected abstract void InitBootstrap();
        #endregion
    }
}

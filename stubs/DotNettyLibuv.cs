// Stand-in for DotNetty.Transport.Libuv, which no registry serves. Its event loop groups and its
// server channel hand on to DotNetty's own MultithreadEventLoopGroup and TcpServerSocketChannel.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DotNetty.Common.Concurrency;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;

namespace DotNetty.Transport.Libuv
{
    /// <summary>
    /// The group that accepts connections: one event loop.
    /// </summary>
    public sealed class DispatcherEventLoopGroup : LoopGroup
    {
        public DispatcherEventLoopGroup() : base(new MultithreadEventLoopGroup(1))
        {
        }
    }

    /// <summary>
    /// The group that serves the accepted connections. The server bootstrap hands each accepted
    /// channel over to it, so it needs nothing from the dispatcher.
    /// </summary>
    public sealed class WorkerEventLoopGroup : LoopGroup
    {
        public WorkerEventLoopGroup(DispatcherEventLoopGroup dispatcher) : base(new MultithreadEventLoopGroup())
        {
        }
    }

    public class TcpServerChannel : TcpServerSocketChannel
    {
    }

    /// <summary>
    /// Hands every call on to a MultithreadEventLoopGroup, which is sealed.
    /// </summary>
    public abstract class LoopGroup : AbstractEventExecutorGroup, IEventLoopGroup
    {
        private readonly IEventLoopGroup m_Group;

        protected LoopGroup(IEventLoopGroup group)
        {
            m_Group = group;
        }

        public override bool IsShutdown => m_Group.IsShutdown;

        public override bool IsTerminated => m_Group.IsTerminated;

        public override bool IsShuttingDown => m_Group.IsShuttingDown;

        public override Task TerminationCompletion => m_Group.TerminationCompletion;

        IEnumerable<IEventLoop> IEventLoopGroup.Items => m_Group.Items;

        public override IEventExecutor GetNext() => m_Group.GetNext();

        IEventLoop IEventLoopGroup.GetNext() => m_Group.GetNext();

        public Task RegisterAsync(IChannel channel) => m_Group.RegisterAsync(channel);

        public override Task ShutdownGracefullyAsync(TimeSpan quietPeriod, TimeSpan timeout) => m_Group.ShutdownGracefullyAsync(quietPeriod, timeout);

        protected override IEnumerable<IEventExecutor> GetItems() => m_Group.Items;
    }
}

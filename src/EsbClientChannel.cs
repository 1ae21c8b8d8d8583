/*
 * Wraps an ESB client as a message channel. Connect and disconnect run on the thread pool and are
 * serialized by a lock-guarded in-progress flag, and ReconnectAsync retries only once
 * ReconnectInterval has passed since the last attempt. Subscribed string and binary messages are
 * checked, logged and passed to ChannelHandler. Handler failures go to
 * ChannelHandler.ChannelException, and the channel disconnects unless that call reports them
 * handled. Publishing needs a live connection, and a negative publish result also disconnects.
 * Initialize checks the settings that the connect path uses without null checks.
 */
using com.psa.gtosplus.esb.client;
using System;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;

namespace DRAVEVIA.CIU.Channels
{
    public class EsbClientChannel : IMqChannel
    {
        /// <summary>
        /// Set when each connect attempt ends, whether it succeeded or not; MinValue lets the first
        /// ReconnectAsync call connect at once.
        /// </summary>
        private DateTime m_ConnTime = DateTime.MinValue;
        private readonly object m_ConnectLocker = new object();

        private ESBClient m_Client;
        /// <summary>
        /// Volatile because IsConnected, ReconnectAsync and Publish read these flags without the
        /// lock.
        /// </summary>
        private volatile bool m_IsConnected;
        /// <summary>
        /// True while a connect or disconnect runs; other connect or disconnect calls return at
        /// once while it is set.
        /// </summary>
        private volatile bool m_IsConnectHandling;

        /// <summary>
        /// Attempts since the last success; it only feeds the log line.
        /// </summary>
        private int m_ConnCount;

        public string ConfigFile { get; set; }
        /// <summary>
        /// Read at connect time to pick which events to subscribe, so changes apply from the next
        /// connect.
        /// </summary>
        public bool SubscribeStringMessage { get; set; }
        public bool SubscribeBinaryMessage { get; set; }
        /// <summary>
        /// Milliseconds between reconnect attempts; zero or less turns reconnection off.
        /// </summary>
        public int ReconnectInterval { get; set; }
        public IMqClientChannelHandler ChannelHandler { get; set; }
        public CiuLogger Logger { get; set; }

        public void Initialize()
        {
            if (string.IsNullOrEmpty(ConfigFile)) throw new Exception("Esb client config file can not be null or empty.");
            if (ChannelHandler == null) throw new Exception("Esb client handle can not be null.");
            if (Logger == null) throw new Exception("Esb client logger can not be null.");
        }

        public bool IsConnected()
        {
            if (m_Client == null) return false;
            // A connect or disconnect in progress reports false, so Publish throws during a
            // transition.
            if (m_IsConnectHandling) return false;
            return m_IsConnected;
        }

        public async Task ConnectAsync()
        {
            await Task.Run(() => { Connect(); });
        }
        private void Connect()
        {
            lock (m_ConnectLocker)
            {
                // Checked and set under the lock, so two concurrent calls cannot both start a
                // client.
                if (m_IsConnected) return;
                if (m_IsConnectHandling) return;
                m_IsConnectHandling = true;
            }

            try
            {
                // Post-increment: the first attempt logs 0, the next 1, until a success resets the
                // count.
                Logger.Info($"Esb client try connect {m_ConnCount++}.");

                ESBClient client = new ESBClient(ConfigFile);
                if (SubscribeStringMessage) client.ReceivedSubscribeStringMessageEvent += OnReceivedSubscribeStringMessageEvent;
                if (SubscribeBinaryMessage) client.ReceivedSubscribeBinaryMessageEvent += OnReceivedSubscribeBinaryMessageEvent;

                int ret = client.StartEsbClient();
                // Only -1 counts as a start failure, and the half-started client is stopped and
                // dropped; any other value is treated as connected.
                if (ret == -1)
                {
                    Logger.Info("Esb client connecte fail, Esb client start fail, return -1.");
                    try { client.StopEsbClient(); }
                    catch (Exception se) { Logger.Error("Esb client stop in connecting fail.", se); }
                    return;
                }

                m_Client = client;
                m_IsConnected = true;
                m_ConnCount = 0;
                Logger.Info("Esb client connected.");
                // This call is inside the try, so if ChannelActive throws it is logged as a
                // connect failure while the channel stays connected.
                ChannelHandler.ChannelActive();
            }
            catch (Exception ce)
            {
                Logger.Error("Esb client connect fail.", ce);
            }
            finally
            {
                // Stamping the time in finally throttles ReconnectAsync after failures as well as
                // after successes.
                m_ConnTime = DateTime.Now;
                m_IsConnectHandling = false;
            }
        }
        public async Task DisconnectAsync()
        {
            await Task.Run(() => { Disconnect(); });
        }
        public void Disconnect()
        {
            lock (m_ConnectLocker)
            {
                if (m_Client == null) return;
                if (m_IsConnectHandling) return;
                m_IsConnectHandling = true;
                // Cleared under the lock, so IsConnected reports false before the client is
                // stopped.
                m_IsConnected = false;
            }

            try
            {
                Logger.Info("Esb client unsubscribing.");
                m_Client.ReceivedSubscribeStringMessageEvent -= OnReceivedSubscribeStringMessageEvent;
                m_Client.ReceivedSubscribeBinaryMessageEvent -= OnReceivedSubscribeBinaryMessageEvent;
                Logger.Info("Esb client stopping.");
                m_Client.StopEsbClient();
            }
            catch (Exception e)
            {
                Logger.Warn("Esb client disconnect fail.", e);
            }
            finally
            {
                // The client is dropped even if stopping threw, and ChannelInactive fires for
                // every disconnect that got past the lock.
                m_Client = null;
                m_IsConnectHandling = false;
                Logger.Info("Esb client disconnect.");
                OnChannelInactive();
            }
        }
        public async Task ReconnectAsync()
        {
            if (m_IsConnected) return;                                            // has connected
            if (ReconnectInterval <= 0) return;                                    // don't need reconnect
            // With ReconnectInterval 5000 and the last attempt ending 3 s ago, 3000 < 5000 skips
            // this call; after 6 s it connects.
            if ((DateTime.Now - m_ConnTime).TotalMilliseconds < ReconnectInterval) return;   // not the right time to reconnect
            await ConnectAsync();
        }

        private void OnChannelInactive()
        {
            // Handler errors are only logged here, so they cannot escape Disconnect's finally
            // block.
            try { ChannelHandler.ChannelInactive(); }
            catch (Exception ce) { Logger.Error("Handle channel inactive fail.", ce); }
        }

        private void OnReceivedSubscribeStringMessageEvent(ESBClientReceivedSubscribeStringMessageEventArgs e)
        {
            // Empty trans ids or payloads are dropped with a warning and never reach the handler.
            if (string.IsNullOrEmpty(e.TransId) || string.IsNullOrEmpty(e.Payload))
            {
                Logger.Warn("Subscribe trans_id or payload can not be null or empty.");
                return;
            }

            Logger.Info("Subscribe " + e.TransId + ":" + e.Payload);
            try { ChannelHandler.ChannelReceive(e.TransId, e.Payload); }
            catch (Exception ce)
            {
                if (ce is ChannelHandlerException) OnChannelException(ce);
                else OnChannelException(new ChannelHandlerException(ce.Message, ce));
            }
        }
        private void OnReceivedSubscribeBinaryMessageEvent(ESBClientReceivedSubscribeBinaryMessageEventArgs e)
        {
            // A zero-length byte payload passes this check; only null is rejected.
            if (string.IsNullOrEmpty(e.TransId) || e.Payload == null)
            {
                Logger.Warn("Subscribe trans_id or payload can not be null or empty.");
                return;
            }

            Logger.Info("Subscribe " + e.TransId + ":" + e.Payload.HexDump());
            try { ChannelHandler.ChannelReceive(e.TransId, e.Payload); }
            catch (Exception ce)
            {
                if (ce is ChannelHandlerException) OnChannelException(ce);
                else OnChannelException(new ChannelHandlerException(ce.Message, ce));
            }
        }
        
        /// <summary>
        /// If ChannelException returns true, the connection is kept; if it returns false or throws,
        /// a disconnect starts without being awaited.
        /// </summary>
        private void OnChannelException(Exception exception)
        {
            Logger.Warn("Channel exception caught.", exception);

            try
            {
                if (ChannelHandler.ChannelException(exception)) { Logger.Warn("Channel exception is successfully handled."); return; }
                _ = DisconnectAsync();
            }
            catch (Exception e)
            {
                Logger.Warn("Channel exception handle fail.", e);
                _ = DisconnectAsync();
            }
        }

        public void Publish(string transId, string payload)
        {
            // Throws instead of queueing, so callers must handle a disconnected state themselves.
            // The client is read once, since a disconnect on another thread may null m_Client.
            ESBClient client = m_Client;
            if (client == null || !IsConnected()) throw new ChannelNotActiveException("Esb channel is not connected.");
            int ret = client.TryPublishMessage(transId, payload);
            // A negative result disconnects in the background and throws; zero or more is logged
            // as success.
            if (ret < 0)
            {
                _ = DisconnectAsync();
                throw new ChannelHandlerException($"Esb client publish result is {ret}.");
            }

            Logger.Info($"Publish({ret}) {transId}");
        }
        public void Publish(string transId, byte[] payload)
        {
            ESBClient client = m_Client;
            if (client == null || !IsConnected()) throw new ChannelNotActiveException("Esb channel is not connected.");
            int ret = client.TryPublishMessage(transId, payload);
            if (ret < 0)
            {
                _ = DisconnectAsync();
                throw new ChannelHandlerException($"Esb client publish result is {ret}.");
            }

            Logger.Info($"Publish({ret}) {transId}");
        }
        /// <summary>
        /// Only the binary overload has an async form; it runs Publish on the thread pool, so its
        /// exceptions surface through the returned task.
        /// </summary>
        public async Task PublishAsync(string transId, byte[] payload)
        {
            await Task.Run(() => { Publish(transId, payload); });
        }
    }
}

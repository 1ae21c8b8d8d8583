/*
 * Wraps an MQTTnet client as an IMqChannel that connects to one broker, subscribes to a topic and
 * publishes byte payloads. Initialize builds the connection options and must run before
 * ConnectAsync. ConnectAsync creates a fresh client, wires its connected, disconnected and message
 * handlers, connects and subscribes, and DisconnectAsync unsubscribes, closes and drops that
 * client. A lock plus the volatile m_IsConnectHandling flag lets only one connect or disconnect
 * run at a time, and IsConnected reports false while either runs. Received messages go to
 * ChannelHandler.ChannelReceive, and a handler failure goes to ChannelHandler.ChannelException,
 * where a false result or a throw starts a disconnect.
 */
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Publishing;
using MQTTnet.Client.Receiving;
using MQTTnet.Protocol;
using System;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;

namespace DRAVEVIA.CIU.Channels
{
    public class MqttClientChannel : IMqChannel
    {
        /// <summary>
        /// Stamped when a connect attempt ends and when the broker link drops; ReconnectAsync
        /// measures ReconnectInterval from here, and the MinValue start lets the first
        /// ReconnectAsync call through at once.
        /// </summary>
        private DateTime m_ConnTime = DateTime.MinValue;
        private MqttClient m_Client = null;
        private IMqttClientOptions m_Options = null;
        /// <summary>
        /// Set true only after both connect and subscribe succeed, and cleared at the start of
        /// DisconnectAsync.
        /// </summary>
        private bool m_IsConnected = false;
        /// <summary>
        /// Counts consecutive connect attempts for the log and is reset to 0 on success; the log
        /// shows the value before the increment, so the first attempt logs 0.
        /// </summary>
        private int m_ConnCount = 0;
        /// <summary>
        /// Volatile because IsConnected and the finally blocks read and write it outside the lock.
        /// </summary>
        private volatile bool m_IsConnectHandling = false;
        private readonly object m_ConnectLocker = new object();

        public string Host { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string ClientId { get; set; }

        /// <summary>
        /// Milliseconds; zero or a negative value turns ReconnectAsync into a no-op.
        /// </summary>
        public int ReconnectInterval { get; set; }

        public byte PublishQosLevels { get; set; }

        /// <summary>
        /// Mapped by CreateQualityOfServiceLevel: 0, 1 and 2 pick the matching level and any other
        /// value falls back to at-most-once.
        /// </summary>
        public byte SubscribeQosLevels { get; set; }

        /// <summary>
        /// SubscribeAsync subscribes only element 0 and warns when more are given, while
        /// UnsubscribeAsync passes the whole array.
        /// </summary>
        public string[] SubscribeTopics { get; set; }

        public IMqClientChannelHandler ChannelHandler { get; set; }

        public CiuLogger Logger { get; set; }

        #region IMqChannel 成员

        /// <summary>
        /// Returns false with no client or while a connect or disconnect is running; otherwise it
        /// returns the last stored m_IsConnected.
        /// </summary>
        public bool IsConnected()
        {
            if (m_Client == null)
            {
                return false;
            }

            if (m_IsConnectHandling)
            {
                return false;
            }

            return m_IsConnected;
        }

        /// <summary>
        /// Credentials are added only when UserName is non-empty, so Password is ignored without a
        /// user name.
        /// </summary>
        public void Initialize()
        {
            MqttClientOptionsBuilder options = new MqttClientOptionsBuilder();
            options.WithTcpServer(Host, Port);

            if (!string.IsNullOrEmpty(UserName))
            {
                options.WithCredentials(UserName, Password);
            }

            options.WithClientId(ClientId);
            m_Options = options.Build();
        }

        /// <summary>
        /// 连接
        /// </summary>
        public async Task ConnectAsync()
        {
            // The check and the flag set share one lock, so of two concurrent callers only one
            // proceeds; the other returns at once instead of waiting.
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

            Logger.Info($"Mqtt client try connect {m_ConnCount++}.");

            try
            {
                MqttFactory mqttFactory = new MqttFactory();
                // A new client is created on every attempt; the one from an earlier attempt is
                // closed and dropped by DisconnectAsync.
                m_Client = mqttFactory.CreateMqttClient() as MqttClient;
                m_Client.ConnectedHandler = new MqttClientConnectedHandlerDelegate(Connected);
                m_Client.DisconnectedHandler = new MqttClientDisconnectedHandlerDelegate(Disconnected);
                m_Client.ApplicationMessageReceivedHandler = new MqttApplicationMessageReceivedHandlerDelegate(MqttApplicationMessageReceived);
                await m_Client.ConnectAsync(m_Options);
                Logger.Info("Mqtt client connected 0.");
                // Subscribing is part of the attempt: if it throws, the catch below disconnects,
                // and m_IsConnected is never set.
                await SubscribeAsync();
                m_IsConnected = true;
                m_ConnCount = 0;
                Logger.Info("Mqtt client connected.");
            }
            catch (Exception ex)
            {
                Logger.Error("Mqtt client connect fail.", ex);
                // Releases the in-progress flag first, so DisconnectAsync closes and drops the
                // client from this attempt instead of returning at its guard.
                m_IsConnectHandling = false;
                await DisconnectAsync();
            }
            finally
            {
                // Runs on success and on failure, so after a failed attempt ReconnectAsync also
                // waits the full interval.
                m_ConnTime = DateTime.Now;
                m_IsConnectHandling = false;
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public async Task DisconnectAsync()
        {
            // Returns when no client exists or when another connect or disconnect holds the flag,
            // so overlapping calls do not close the same client twice.
            lock (m_ConnectLocker)
            {
                if (m_Client == null)
                {
                    return;
                }

                if (m_IsConnectHandling)
                {
                    return;
                }

                m_IsConnectHandling = true;
                m_IsConnected = false;
            }

            try
            {
                // Unsubscribe errors are only logged so that closing the client below still runs.
                await UnsubscribeAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn("Mqtt client unsubscribe fail.", ex);
            }

            try
            {
                await m_Client.DisconnectAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn("Mqtt client disconnect fail.", ex);
            }
            finally
            {
                // Runs even when closing threw, so the client is always dropped and the handler is
                // always told the channel is inactive; OnChannelInactive logs handler errors and
                // does not rethrow them.
                m_Client = null;
                m_IsConnectHandling = false;
                OnChannelInactive();
                Logger.Info("Mqtt client disconnect.");
            }
        }

        /// <summary>
        /// Meant to be polled. Example: with ReconnectInterval 5000, a call 3000 ms after
        /// m_ConnTime returns without trying, and a call 5500 ms after it runs ConnectAsync.
        /// </summary>
        public async Task ReconnectAsync()
        {
            if (IsConnected())
            {
                return;
            }

            if (ReconnectInterval <= 0)
            {
                return;
            }

            if ((DateTime.Now - m_ConnTime).TotalMilliseconds < ReconnectInterval)
            {
                return;
            }

            await ConnectAsync();
        }

        private async Task SubscribeAsync()
        {
            // With no topics nothing is subscribed, yet the connection still counts as connected.
            if (SubscribeTopics == null)
            {
                return;
            }

            if (SubscribeTopics.Length == 0)
            {
                return;
            }

            if (SubscribeTopics.Length > 1)
            {
                Logger.Warn("Impossible, Now mqtt client only support subscribe 1 topic.");
            }

            await m_Client.SubscribeAsync(SubscribeTopics[0], CreateQualityOfServiceLevel(SubscribeQosLevels));
            Logger.Info($"Mqtt client subscribed topics of {string.Join(",", SubscribeTopics)}.");
        }

        private async Task UnsubscribeAsync()
        {
            if (SubscribeTopics == null)
            {
                return;
            }

            if (SubscribeTopics.Length == 0)
            {
                return;
            }

            await m_Client.UnsubscribeAsync(SubscribeTopics);
            Logger.Info("Mqtt channel unsubscribe.");
        }

        private MqttQualityOfServiceLevel CreateQualityOfServiceLevel(int level)
        {
            if (level == 0)
            {
                return MqttQualityOfServiceLevel.AtMostOnce;
            }

            if (level == 1)
            {
                return MqttQualityOfServiceLevel.AtLeastOnce;
            }

            if (level == 2)
            {
                return MqttQualityOfServiceLevel.ExactlyOnce;
            }

            return MqttQualityOfServiceLevel.AtMostOnce;
        }

        /// <summary>
        /// Invoked by MQTTnet on connect; an exception rethrown by OnChannelActive is routed to
        /// OnChannelException, which may close the connection.
        /// </summary>
        private Task Connected(MqttClientConnectedEventArgs arg)
        {
            Logger.Info("Mqtt client connected.");

            try
            {
                OnChannelActive();
            }
            catch (Exception ex)
            {
                OnChannelException(ex);
            }

            return Task.CompletedTask;
        }

        private async Task Disconnected(MqttClientDisconnectedEventArgs arg)
        {
            Logger.Error("Mqtt client connection closed.", arg.Exception);
            // Stamping the drop time makes ReconnectAsync wait a full interval from the drop, not
            // from the last attempt.
            m_ConnTime = DateTime.Now;
            await DisconnectAsync();
        }

        /// <summary>
        /// Unlike OnChannelInactive, this rethrows after logging so Connected can pass the failure
        /// to OnChannelException.
        /// </summary>
        private void OnChannelActive()
        {
            try
            {
                ChannelHandler.ChannelActive();
            }
            catch (Exception ex)
            {
                Logger.Error("Handle channel active fail..", ex);
                throw;
            }
        }

        private void OnChannelInactive()
        {
            try
            {
                ChannelHandler.ChannelInactive();
            }
            catch (Exception ex)
            {
                Logger.Error("Handle channel inactive fail.", ex);
            }
        }

        private void MqttApplicationMessageReceived(MqttApplicationMessageReceivedEventArgs eventArgs)
        {
            // A message without a topic or payload is logged and dropped without reaching the
            // handler.
            if (eventArgs.ApplicationMessage == null ||
                string.IsNullOrEmpty(eventArgs.ApplicationMessage.Topic) ||
                eventArgs.ApplicationMessage.Payload == null)
            {
                Logger.Warn("Subscribe topic or message can not be null or empty.");
                return;
            }

            Logger.Info($"Subscribe {eventArgs.ApplicationMessage.Topic}:{ByteUtils.HexDump(eventArgs.ApplicationMessage.Payload)}");
            try
            {
                // The message topic is what the handler receives as transId.
                OnChannelRead(eventArgs.ApplicationMessage.Topic, eventArgs.ApplicationMessage.Payload);
            }
            catch (Exception ex)
            {
                OnChannelException(ex);
            }
        }

        /// <summary>
        /// A ChannelHandlerException passes through unchanged; any other exception is wrapped in
        /// one, keeping the original as inner exception.
        /// </summary>
        private void OnChannelRead(string transId, byte[] payload)
        {
            try
            {
                ChannelHandler.ChannelReceive(transId, payload);
            }
            catch (ChannelHandlerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error("Handle channel read fail.");
                throw new ChannelHandlerException(ex.Message, ex);
            }
        }

        /// <summary>
        /// If the handler returns true the connection stays open; if it returns false or throws,
        /// DisconnectAsync is started and not awaited, so this method returns before the close
        /// finishes.
        /// </summary>
        private void OnChannelException(Exception exception)
        {
            Logger.Warn("Channel exception caught.", exception);
            try
            {
                if (ChannelHandler.ChannelException(exception))
                {
                    Logger.Warn("Channel exception is successfully handled.");
                    return;
                }

                _ = DisconnectAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn("Channel exception handle fail.", ex);
                _ = DisconnectAsync();
            }
        }

        /// <summary>
        /// The string is sent as its UTF-8 bytes.
        /// </summary>
        public void Publish(string transId, string payload)
        {
            Publish(transId, System.Text.Encoding.UTF8.GetBytes(payload));
        }

        /// <summary>
        /// Exceptions from PublishAsync, including ChannelNotActiveException, reach the caller
        /// wrapped in an AggregateException by Task.Wait.
        /// </summary>
        public void Publish(string transId, byte[] payload)
        {
            // Blocks for at most 6 seconds; when the wait times out, the publish keeps running and
            // the caller gets a TimeoutException.
            if (!PublishAsync(transId, payload).Wait(6000))
            {
                throw new TimeoutException("Mqtt client publish timeout.");
            }
        }

        public async Task PublishAsync(string transId, byte[] payload)
        {
            // Because IsConnected is false while a connect or disconnect runs, publishing fails
            // during those phases too.
            if (!IsConnected())
            {
                throw new ChannelNotActiveException("Mqtt channel is not connected.");
            }

            MqttClientPublishResult result = await m_Client.PublishAsync(transId, payload);
            // The broker's reason code and string are logged, not checked, so a rejected publish
            // does not throw here.
            Logger.Info($"Publish {transId} {result.ReasonCode} - {result.ReasonString}");
        }
        #endregion
    }
}

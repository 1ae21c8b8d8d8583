// Stand-in for the bus vendor's ESB client (com.psa.gtosplus.esb.client), which no registry serves.
// It is an in-process bus: a started client hands each published message to every started client.
using System;
using System.Collections.Generic;
using System.IO;

namespace com.psa.gtosplus.esb.client
{
    public class ESBClientReceivedSubscribeStringMessageEventArgs
    {
        public string TransId { get; set; }

        public string Payload { get; set; }
    }

    public class ESBClientReceivedSubscribeBinaryMessageEventArgs
    {
        public string TransId { get; set; }

        public byte[] Payload { get; set; }
    }

    public class ESBClient
    {
        private static readonly List<ESBClient> m_StartedClients = new List<ESBClient>();

        private readonly string m_ConfigFile;

        public event Action<ESBClientReceivedSubscribeStringMessageEventArgs> ReceivedSubscribeStringMessageEvent;

        public event Action<ESBClientReceivedSubscribeBinaryMessageEventArgs> ReceivedSubscribeBinaryMessageEvent;

        public ESBClient(string configFile)
        {
            m_ConfigFile = configFile;
        }

        /// <summary>
        /// Joins the bus and returns 0, or returns -1 when the config file does not exist.
        /// </summary>
        public int StartEsbClient()
        {
            if (!File.Exists(m_ConfigFile))
            {
                return -1;
            }

            lock (m_StartedClients)
            {
                if (!m_StartedClients.Contains(this))
                {
                    m_StartedClients.Add(this);
                }
            }

            return 0;
        }

        public void StopEsbClient()
        {
            lock (m_StartedClients)
            {
                m_StartedClients.Remove(this);
            }
        }

        public int TryPublishMessage(string transId, string payload)
        {
            var message = new ESBClientReceivedSubscribeStringMessageEventArgs { TransId = transId, Payload = payload };
            return Deliver(client => client.ReceivedSubscribeStringMessageEvent?.Invoke(message));
        }

        public int TryPublishMessage(string transId, byte[] payload)
        {
            var message = new ESBClientReceivedSubscribeBinaryMessageEventArgs { TransId = transId, Payload = payload };
            return Deliver(client => client.ReceivedSubscribeBinaryMessageEvent?.Invoke(message));
        }

        /// <summary>
        /// Returns how many started clients the message reached, or -1 when this one is not started.
        /// </summary>
        private int Deliver(Action<ESBClient> deliver)
        {
            ESBClient[] clients;
            lock (m_StartedClients)
            {
                if (!m_StartedClients.Contains(this))
                {
                    return -1;
                }

                clients = m_StartedClients.ToArray();
            }

            foreach (ESBClient client in clients)
            {
                deliver(client);
            }

            return clients.Length;
        }
    }
}

// Replacement for M2Mqtt (uPLibrary.Networking.M2Mqtt), which no registry here serves: the members the MQTT driver calls,
// handed on to the MQTTnet client (MQTT 3.1.1). Not the real library.
using System;
using System.Buffers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttSslProtocols
    {
        None,
        TLSv1_2
    }

    public class MqttClient
    {
        /// <summary>
        /// MQTTnet's connect results, at the index of the MQTT 3.1.1 CONNACK return code they stand for
        /// </summary>
        private static readonly MqttClientConnectResultCode[] ConnackReturnCodes =
        {
            MqttClientConnectResultCode.Success,
            MqttClientConnectResultCode.UnsupportedProtocolVersion,
            MqttClientConnectResultCode.ClientIdentifierNotValid,
            MqttClientConnectResultCode.ServerUnavailable,
            MqttClientConnectResultCode.BadUserNameOrPassword,
            MqttClientConnectResultCode.NotAuthorized
        };

        private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
        private readonly string _brokerHostName;
        private readonly int _brokerPort;
        private readonly MqttClientTlsOptions _tlsOptions;
        private int _lastMessageId;

        /// <summary>
        /// caCert is not used: the driver passes none, and the broker's certificate is validated against the system's trusted roots
        /// </summary>
        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert, X509Certificate clientCert, MqttSslProtocols sslProtocol)
        {
            _brokerHostName = brokerHostName;
            _brokerPort = brokerPort;
            // Validated as SslStream validates by default: the chain and the host name, without revocation lookups
            var tlsOptions = new MqttClientTlsOptionsBuilder()
                .UseTls(secure)
                .WithSslProtocols(sslProtocol == MqttSslProtocols.TLSv1_2 ? SslProtocols.Tls12 : SslProtocols.None)
                .WithRevocationMode(X509RevocationMode.NoCheck);
            if (clientCert != null)
            {
                tlsOptions.WithClientCertificates(new X509Certificate2Collection((X509Certificate2)clientCert));
            }
            _tlsOptions = tlsOptions.Build();

            _client.ApplicationMessageReceivedAsync += args =>
            {
                MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(args.ApplicationMessage.Topic, args.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
            _client.DisconnectedAsync += args =>
            {
                if (args.ClientWasConnected)
                {
                    ConnectionClosed?.Invoke(this, EventArgs.Empty);
                }
                return Task.CompletedTask;
            };
        }

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        public event EventHandler<MqttMsgPublishedEventArgs> MqttMsgPublished;

        public event EventHandler<MqttMsgSubscribedEventArgs> MqttMsgSubscribed;

        public event EventHandler ConnectionClosed;

        /// <summary>
        /// Connects and returns the broker's CONNACK return code; throws when no broker answers. No will message is sent (the driver sets none).
        /// </summary>
        public byte Connect(string clientId, string username, string password, bool willRetain, byte willQosLevel, bool willFlag, string willTopic, string willMessage, bool cleanSession, ushort keepAlivePeriod)
        {
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(_brokerHostName, _brokerPort)
                .WithProtocolVersion(MqttProtocolVersion.V311)
                .WithClientId(clientId)
                .WithCredentials(username, password)
                .WithCleanSession(cleanSession)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(keepAlivePeriod))
                .WithTlsOptions(_tlsOptions)
                .Build();
            MqttClientConnectResult result = _client.ConnectAsync(options).GetAwaiter().GetResult();
            int returnCode = Array.IndexOf(ConnackReturnCodes, result.ResultCode);
            // A result code missing from the table gives 5 here, while M2Mqtt returns the CONNACK
            // return code byte as the broker sent it.
            return (byte)(returnCode < 0 ? 5 : returnCode);
        }

        /// <summary>
        /// Starts the publication and returns its message id; MqttMsgPublished follows once the broker has the message (or it failed)
        /// </summary>
        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            ushort messageId = NextMessageId();
            var applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(message)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qosLevel)
                .WithRetainFlag(retain)
                .Build();
            _client.PublishAsync(applicationMessage).ContinueWith(task =>
                MqttMsgPublished?.Invoke(this, new MqttMsgPublishedEventArgs(messageId, task.Status == TaskStatus.RanToCompletion && task.Result.IsSuccess)));
            return messageId;
        }

        /// <summary>
        /// Unlike M2Mqtt, which sends SUBSCRIBE and returns at once, this blocks until the broker
        /// answers. MqttMsgSubscribed is then raised on another thread with empty arguments,
        /// without the message id and granted QoS levels that M2Mqtt's event carries. The returned
        /// id comes from this class's counter and matches no packet sent.
        /// </summary>
        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            var options = new MqttClientSubscribeOptionsBuilder();
            for (int i = 0; i < topics.Length; i++)
            {
                options.WithTopicFilter(topics[i], (MqttQualityOfServiceLevel)qosLevels[i]);
            }
            _client.SubscribeAsync(options.Build()).GetAwaiter().GetResult();
            Task.Run(() => MqttMsgSubscribed?.Invoke(this, new MqttMsgSubscribedEventArgs()));
            return NextMessageId();
        }

        /// <summary>
        /// This also blocks until the broker answers. No MqttMsgUnsubscribed event exists here,
        /// unlike in M2Mqtt.
        /// </summary>
        public ushort Unsubscribe(string[] topics)
        {
            var options = new MqttClientUnsubscribeOptionsBuilder();
            foreach (string topic in topics)
            {
                options.WithTopicFilter(topic);
            }
            _client.UnsubscribeAsync(options.Build()).GetAwaiter().GetResult();
            return NextMessageId();
        }

        public void Disconnect()
        {
            _client.DisconnectAsync().GetAwaiter().GetResult();
        }

        private ushort NextMessageId()
        {
            return (ushort)(Interlocked.Increment(ref _lastMessageId) % ushort.MaxValue + 1);
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgBase
    {
        public const byte QOS_LEVEL_AT_LEAST_ONCE = 0x01;

        public const byte QOS_LEVEL_EXACTLY_ONCE = 0x02;
    }

    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }

        public string Topic { get; }

        public byte[] Message { get; }
    }

    public class MqttMsgPublishedEventArgs : EventArgs
    {
        public MqttMsgPublishedEventArgs(ushort messageId, bool isPublished)
        {
            MessageId = messageId;
            IsPublished = isPublished;
        }

        public ushort MessageId { get; }

        public bool IsPublished { get; }
    }

    public class MqttMsgSubscribedEventArgs : EventArgs
    {
    }
}

/*
 * Bridges process datapoints to an MQTT broker through an M2Mqtt client. Open reads optional XML
 * payload settings and a client certificate, collects the receive addresses with their QoS,
 * derives a client id from them and connects; if that fails, it falls back to a 30-second
 * reconnect timer. WriteValue turns an address into a prefixed topic, encodes the value as text or
 * through a JSON pattern and publishes it, then keeps the message id so OnMqttMsgPublished can
 * report the send once the client confirms it. Incoming messages are stripped of the prefix,
 * decoded with the datapoint type and cached in _values, which the JSON encoder reads to fill the
 * pattern's other fields. A lost connection clears _client and, while the driver is open, restarts
 * the timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.Server;
using Newtonsoft.Json.Linq;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace Lorvinor.Elvis.MQTT
{
    [ConfigObjectType(typeof(MQTTDriverConfiguration))]
    public partial class MQTTDriver : ProcessDriver
    {
        private static readonly IElvisLog Log = ElvisLogManager.GetLogger(typeof(MQTTDriver));
        /// <summary>
        /// Last decoded value per prefix-free topic, written for every received message, including
        /// null results; GetValueList reads it to fill the pattern fields other than the one being
        /// written.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        /// <summary>
        /// Keyed by the id Publish returned; an entry is removed when its MqttMsgPublished event
        /// arrives.
        /// </summary>
        private readonly Dictionary<ushort, ProcessValueReceiveInfo> _pendingPublications = new Dictionary<ushort, ProcessValueReceiveInfo>();

        public new MQTTDriverConfiguration ConfigObject => (MQTTDriverConfiguration)base.ConfigObject;

        /// <summary>
        /// Keeps the enum default, Text, unless a config file names a ContentType.
        /// </summary>
        private MQTTContentType _contentType;
        private MqttClient _client;
        private string _clientId;
        /// <summary>
        /// Topic without prefix and QoS pairs to subscribe. They are built once in Open unless
        /// already set, and they also feed the client id, so the id stays the same across
        /// reconnects.
        /// </summary>
        private Tuple<string, byte>[] _receivingAddresses;
        private X509Certificate _clientCertificate;
        /// <summary>
        /// True from Open until Close; the reconnect paths check it so that a lost connection after
        /// Close does not start new attempts.
        /// </summary>
        private bool _isOpen;
        /// <summary>
        /// JSON whose null-valued properties mark the fields a write fills in.
        /// </summary>
        private string _payloadPattern;

        /// <summary>
        /// Only for UnitTests
        /// </summary>
        public void SetReceivingAddressesForUnitTest(Tuple<string, byte>[] value)
        {
            _receivingAddresses = value;
        }

        public override void Open()
        {
            // Runs first, so a missing config file or PayloadPattern throws out of Open before
            // anything is connected.
            InitFromConfigFile();
            base.Open();
            _isOpen = true;

            // The store is searched only once; a certificate found by an earlier Open is reused.
            // The final true argument keeps only certificates that pass validation, and when none
            // match, the driver still connects, just without a client certificate.
            if (_clientCertificate == null && !string.IsNullOrEmpty(ConfigObject.ClientCertificateName))
            {
                var store = new X509Store(ConfigObject.CertificateStore);
                store.Open(OpenFlags.ReadOnly);
                var collection = store.Certificates.Find(X509FindType.FindBySubjectName, ConfigObject.ClientCertificateName, true);
                if (collection.Count == 0)
                {
                    Log.ErrorFormat("Could not find valid certificate named \"{0}\"", ConfigObject.ClientCertificateName);
                }
                else
                {
                    if (collection.Count > 1)
                    {
                        Log.WarnFormat("Found {0} certificates named \"{1}\"", collection.Count, ConfigObject.ClientCertificateName);
                    }
                    _clientCertificate = collection[0];
                }
                store.Close();
            }

            // Skipped when addresses are already set, by an earlier Open or by
            // SetReceivingAddressesForUnitTest.
            if (Port != null && _receivingAddresses == null)
            {
                Dictionary<string, byte> addressesWithQos = new Dictionary<string, byte>();
                foreach (var datapoint in Port.GetConnectedDatapoints())
                {
                    byte qosLevel = GetQosLevel(datapoint.Item.DatapointType);
                    foreach (string address in datapoint.Item.ProcessAddresses.Where(s => s.Receive).Select(s => s.Address))
                    {
                        byte value;
                        // An address used by several datapoints is subscribed once with the
                        // highest QoS among them; for example, levels 1 and 2 on the same topic
                        // give 2.
                        if (addressesWithQos.TryGetValue(address, out value))
                        {
                            // Highest QoS level is chosen
                            if (value < qosLevel)
                            {
                                addressesWithQos[address] = qosLevel;
                            }
                        }
                        else
                        {
                            addressesWithQos.Add(address, qosLevel);
                        }
                    }
                }
                _receivingAddresses = addressesWithQos.Select(s => Tuple.Create(s.Key, s.Value)).ToArray();
            }
            // Computed after the addresses are known because the id is a hash of them.
            if (_clientId == null)
            {
                _clientId = GetClientId();
                Log.InfoFormat("ClientId={0}", _clientId);
            }

            // A failed first connect does not fail Open: the half-built client is torn down and
            // the timer retries every 30 seconds.
            try
            {
                InternalConnect();
            }
            catch (Exception e)
            {
                InternalDisconnect();
                StartReconnectTimer();
                Log.Warn(e);
            }
        }

        public override void Close()
        {
            // Cleared before the timer and client are released, so a reconnect attempt already
            // running sees the driver closed and does nothing.
            _isOpen = false;
            if (_reconnectTimer != null)
            {
                _reconnectTimer.Dispose();
                _reconnectTimer = null;
            }
            InternalDisconnect();
            base.Close();
            OnStatusChanged(new StatusChangedEventArgs(false, null));
        }

        public override void WriteValue(string address, object value, DatapointType datapointType)
        {
            // Only logged; the write still goes ahead and may open a connection.
            if (!_isOpen)
            {
                Log.WarnFormat("Write on closed port");
            }

            // _client is null after a lost connection or a failed connect. The write tries to
            // reconnect at once instead of waiting for the timer; if that fails, the value is
            // dropped and the timer restarted.
            if (_client == null)
            {
                StopReconnectTimer();
                try
                {
                    InternalConnect();
                    Log.InfoFormat("Reconnect to {0} succeeded", ConfigObject.HostName);
                }
                catch (Exception e)
                {
                    InternalDisconnect();
                    StartReconnectTimer();
                    Log.WarnFormat("Could not write because connection broken and reconnect to {0} failed ({1})", ConfigObject.HostName, e.Message);
                    return;
                }
            }

            // For example, Prefix "home" and address "kitchen/light" publish to
            // "home/kitchen/light"; without a prefix the address is the topic.
            string completeTopic = string.IsNullOrEmpty(ConfigObject.Prefix) ? address : ConfigObject.Prefix + "/" + address;
            byte[] payload = ConvertElvisValueToPayload(address, value);
            if (payload != null)
            {
                byte qos = GetQosLevel(datapointType);
                // Transient datapoints are published without the retain flag, so the broker keeps
                // no last value for them; all others, and a missing type, are retained.
                bool retain = datapointType == null || (datapointType.Attributes & DatapointAttribute.Transient) == 0;

                // The value is reported back only when the MqttMsgPublished event for this id
                // comes in.
                ushort messageId = _client.Publish(completeTopic, payload, qos, retain);

                _pendingPublications[messageId] = new ProcessValueReceiveInfo(address, value, null, DebugProcessPortEventType.Send);
            }
        }

        /// <summary>
        /// Reads ContentType and PayloadPattern from the root element of an optional XML file. A
        /// relative path is tried in the project data folder first and, if the file isn't there,
        /// next to the driver assembly. Enum.Parse ignores case, so "json" selects Json; a missing
        /// ContentType attribute makes it throw. PayloadPattern is required whatever the content
        /// type.
        /// </summary>
        private void InitFromConfigFile()
        {
            if (string.IsNullOrEmpty(ConfigObject.ConfigFile))
            {
                return;
            }

            string configFilePath;
            if (Path.IsPathRooted(ConfigObject.ConfigFile))
            {
                configFilePath = ConfigObject.ConfigFile;
            }
            else
            {
                // When Port or the project handler is null, the folder stays null and the assembly
                // folder is used.
                string projectDataFolder = Path.GetDirectoryName(((ServerProjectHandler)Port?.Item.Project.ProjectHandler)?.ProjectDataUrl);
                if (projectDataFolder != null && File.Exists(Path.Combine(projectDataFolder, ConfigObject.ConfigFile)))
                {
                    configFilePath = Path.Combine(projectDataFolder, ConfigObject.ConfigFile);
                }
                else
                {
                    string driverDllFolder = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                    configFilePath = Path.Combine(driverDllFolder, ConfigObject.ConfigFile);
                }
            }

            if (!File.Exists(configFilePath))
            {
                throw new MessagingPortException($"Config file {configFilePath} not found", false);
            }

            XDocument document = XDocument.Load(configFilePath);
            _contentType = (MQTTContentType)Enum.Parse(typeof(MQTTContentType), (string)document.Root?.Attribute("ContentType"), true);
            _payloadPattern = (string)document.Root?.Attribute("PayloadPattern");
            if (string.IsNullOrEmpty(_payloadPattern))
            {
                throw new MessagingPortException($"PayloadPattern not found in config file {configFilePath}.", false);
            }
        }

        /// <summary>
        /// Builds a fresh client on each attempt and wires its events before Connect and Subscribe.
        /// Port 0 means the default: 1883 for plain connections, or 8883 when Secure, which uses
        /// TLS 1.2.
        /// </summary>
        private void InternalConnect()
        {
            MqttSslProtocols sslProtocol = ConfigObject.Secure ? MqttSslProtocols.TLSv1_2 : MqttSslProtocols.None;
            int port = ConfigObject.Port != 0 ? ConfigObject.Port : (sslProtocol == MqttSslProtocols.None ? 1883 : 8883);

            _client = new MqttClient(ConfigObject.HostName, port, sslProtocol != MqttSslProtocols.None, null, _clientCertificate, sslProtocol);

            _client.MqttMsgSubscribed += OnMqttMsgSubscribed;
            _client.MqttMsgPublishReceived += OnMqttMsgPublishReceived;
            _client.MqttMsgPublished += OnMqttMsgPublished;
            _client.ConnectionClosed += OnConnectionClosed;

            // The clean-session flag is set only when there is nothing to subscribe; with
            // addresses, the broker is asked to keep the session for this client id. Keep-alive is
            // 60 seconds. A non-zero return code is a refusal and is thrown so callers fall back
            // to the timer.
            byte returnCode = _client.Connect(_clientId, ConfigObject.UserName, ConfigObject.Password, false, 0, false, null, null, _receivingAddresses == null || !_receivingAddresses.Any(), 60);
            if (returnCode != 0)
            {
                throw new ProcessPortException(string.Format("Could not connect, return code {0}", returnCode));
            }

            if (_receivingAddresses != null && _receivingAddresses.Any())
            {
                string[] completeAddresses = _receivingAddresses.Select(s => string.IsNullOrEmpty(ConfigObject.Prefix) ? s.Item1 : ConfigObject.Prefix + "/" + s.Item1).ToArray();
                byte[] givenQosLevels = _receivingAddresses.Select(s => s.Item2).ToArray();
                _client.Subscribe(completeAddresses, givenQosLevels);
            }
            else if (!string.IsNullOrEmpty(ConfigObject.Prefix))
            {
                // With no explicit addresses but a prefix, everything below the prefix is
                // subscribed through the # wildcard at QoS 2; with neither, nothing is subscribed.
                _client.Subscribe(new string[] { ConfigObject.Prefix + "/#" }, new byte[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });
            }
            OnStatusChanged(new StatusChangedEventArgs(true, null));
        }

        /// <summary>
        /// Handlers are detached first, so this deliberate disconnect does not run
        /// OnConnectionClosed and start the timer. Unsubscribe and disconnect errors are only
        /// logged, because this also runs after a failed Connect on a client that may never have
        /// connected.
        /// </summary>
        private void InternalDisconnect()
        {
            if (_client != null)
            {
                _client.MqttMsgSubscribed -= OnMqttMsgSubscribed;
                _client.MqttMsgPublishReceived -= OnMqttMsgPublishReceived;
                _client.MqttMsgPublished -= OnMqttMsgPublished;
                _client.ConnectionClosed -= OnConnectionClosed;

                if (_receivingAddresses != null && _receivingAddresses.Any())
                {
                    string[] completeAddresses = _receivingAddresses.Select(s => string.IsNullOrEmpty(ConfigObject.Prefix) ? s.Item1 : ConfigObject.Prefix + "/" + s.Item1).ToArray();
                    try
                    {
                        _client.Unsubscribe(completeAddresses);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
                try
                {
                    _client.Disconnect();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                _client = null;
            }
            // Reports offline even when there was no client.
            OnStatusChanged(new StatusChangedEventArgs(false, null));
        }

        #region Timer

        /// <summary>
        /// Acts as a one-shot timer: each callback disposes it first, and only a failed attempt
        /// creates a new one.
        /// </summary>
        private Timer _reconnectTimer;

        private void StopReconnectTimer()
        {
            if (_reconnectTimer != null)
            {
                _reconnectTimer.Dispose();
                _reconnectTimer = null;
            }
        }

        private void StartReconnectTimer()
        {
            // First attempt 30 seconds after start.
            _reconnectTimer = new Timer(ReconnectTimerElapsed, null, 30000, 30000);
        }

        private void ReconnectTimerElapsed(object data)
        {
            StopReconnectTimer();
            // Does nothing if Close ran in the meantime or a write has already reconnected.
            if (_isOpen && _client == null)
            {
                try
                {
                    InternalConnect();
                    Log.InfoFormat("Reconnect to {0} succeeded", ConfigObject.HostName);
                }
                catch (Exception ex)
                {
                    InternalDisconnect();
                    StartReconnectTimer();
                    Log.WarnFormat("Reconnect to {0} failed ({1}); next try in 30 sec", ConfigObject.HostName, ex.Message);
                }
            }
        }

        #endregion

        #region Conversion

        /// <summary>
        /// A null encoding result becomes an empty payload, not a skipped publish.
        /// </summary>
        private byte[] ConvertElvisValueToPayload(string address, object value)
        {
            string payload;
            switch (_contentType)
            {
                case MQTTContentType.Text:
                    payload = ConvertElvisValueToPlainString(value);
                    break;
                case MQTTContentType.Json:
                    payload = ConvertElvisValueToJson(address, _payloadPattern, value);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(_contentType));
            }
            return Encoding.UTF8.GetBytes(payload ?? "");
        }

        private string ConvertElvisValueToPlainString(object value)
        {
            if (value == null)
            {
                return null;
            }
            // Invariant culture, so 1.5 is sent as "1.5" whatever the server locale.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Re-parses the pattern on every write, so filling its nulls never changes
        /// _payloadPattern. It returns null, which means an empty payload, when the pattern has no
        /// null-valued property.
        /// </summary>
        private string ConvertElvisValueToJson(string topic, string payloadPattern, object changedValue)
        {
            JToken token = JToken.Parse(payloadPattern);

            string path = topic.Replace("/", ".");

            Tuple<List<JProperty>, List<object>> valueList = GetValueList(path, token, changedValue);
            if (valueList == null)
            {
                return null;
            }

            List<JProperty> tokens = valueList.Item1;
            List<object> values = valueList.Item2;

            for (int i = 0; i < tokens.Count; i++)
            {
                var tokenProperty = tokens[i];
                object value = values[i];

                path = path.Substring(path.IndexOf(".", StringComparison.Ordinal) + 1);

                if (tokenProperty == null)
                {
                    Tuple<string, string> parentPathAndAddress = GetParentPathAndAddress(path);
                    var parentValue = tokenProperty.SelectToken(parentPathAndAddress.Item1) as JValue;
                    if (parentValue != null)
                    {
                        parentValue.Value = string.Format("{0}{1}", parentPathAndAddress.Item2, value);
                    }
                }
                else
                {
                    // Each filled property held a JValue null in the pattern, so the value is
                    // replaced in place inside token.
                    var propertyValue = tokenProperty.Value as JValue;
                    if (propertyValue != null)
                    {
                        propertyValue.Value = value;
                    }
                }
            }

            // Compact JSON without indentation.
            return token.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Picks one value per marked property, matched by name only, whatever its depth. Example:
        /// topic "house/lamp/state" gives path "house.lamp.state", parent "house.lamp" and address
        /// "state". A property "state" yields tokenPath "house.lamp.state", equal to path, so it
        /// gets the written value. A property "level" gets the cached _values["house/lamp/level"]
        /// or null. A property "lamp" matches the parent name and gets address plus value, e.g.
        /// "state" and "on" give "stateon".
        /// </summary>
        private Tuple<List<JProperty>, List<object>> GetValueList(string path, JToken token, object changedValue)
        {
            var tokenList = GetMarkedTokens(token);

            if (tokenList == null || !tokenList.Any())
            {
                return null;
            }
            Tuple<string, string> parentPathAndAddress = GetParentPathAndAddress(path);

            List<object> valueList = new List<object>();

            foreach (JProperty tokenProperty in tokenList)
            {
                string tokenPath = parentPathAndAddress.Item1 + "." + tokenProperty.Name;
                string propertyName = parentPathAndAddress.Item1.Substring(parentPathAndAddress.Item1.LastIndexOf(".", StringComparison.Ordinal) + 1);

                if (tokenPath == path)
                {
                    valueList.Add(changedValue);
                }
                else if (propertyName == tokenProperty.Name)
                {
                    valueList.Add(string.Format(CultureInfo.InvariantCulture, "{0}{1}", parentPathAndAddress.Item2, changedValue));
                }
                else
                {
                    object value;
                    valueList.Add(_values.TryGetValue(tokenPath.Replace(".", "/"), out value) ? value : null);
                }
            }
            return new Tuple<List<JProperty>, List<object>>(tokenList, valueList);
        }

        /// <summary>
        /// Splits at the last dot: "a.b.c" gives ("a.b", "c"); a path without a dot gives (null,
        /// path).
        /// </summary>
        private Tuple<string, string> GetParentPathAndAddress(string path)
        {
            int lastDotIndex = path.LastIndexOf(".", StringComparison.Ordinal);
            if (lastDotIndex < 0)
            {
                return new Tuple<string, string>(null, path);
            }
            string address = path.Substring(lastDotIndex + 1);
            return new Tuple<string, string>(path.Substring(0, lastDotIndex), address);
        }

        /// <summary>
        /// The result is cached even when null, so a later JSON write sees the latest state of this
        /// topic.
        /// </summary>
        private object ConvertPayloadToElvisValue(string topic, byte[] payload, DatapointType datapointType)
        {
            string payloadAsString = Encoding.UTF8.GetString(payload);
            object value;
            switch (_contentType)
            {
                case MQTTContentType.Text:
                    value = ConvertPlainStringToElvisValue(payloadAsString, datapointType);
                    break;
                case MQTTContentType.Json:
                    value = ConvertJsonToElvisValue(topic, payloadAsString, datapointType);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(_contentType));
            }
            _values[topic] = value;
            return value;
        }

        #region Helper

        /// <summary>
        /// Searches all nesting levels; returns null when the token is a bare value rather than an
        /// object or array.
        /// </summary>
        private List<JProperty> GetMarkedTokens(JToken token)
        {
            // Marked are the properties whose value is null in the pattern
            return (token as JContainer)?.Descendants().OfType<JProperty>().Where(s => s.Value.Type == JTokenType.Null).ToList();
        }

        /// <summary>
        /// Drops leading topic segments until one resolves in the payload. For path
        /// "site.house.lamp" and payload {"house":{"lamp":1}}, "site" is not found but "house" is,
        /// giving "house.lamp". Returns null when no segment resolves.
        /// </summary>
        private string GetPayloadPath(string path, JToken token)
        {
            string[] pathArray = path.Split('.');
            int startArrayIndex = -1;
            for (int i = 0; i < pathArray.Length; i++)
            {
                if (token.SelectToken(pathArray[i]) != null)
                {
                    startArrayIndex = i;
                    break;
                }
            }
            if (startArrayIndex < 0)
            {
                return null;
            }
            StringBuilder builder = new StringBuilder();
            for (int i = startArrayIndex; i < pathArray.Length; i++)
            {
                if (builder.Length != 0)
                {
                    builder.Append(".");
                }
                builder.Append(pathArray[i]);
            }
            return builder.ToString();
        }

        private object ConvertJsonToElvisValue(string topic, string payload, DatapointType datapointType)
        {
            JToken token = JToken.Parse(payload);
            string path = topic.Replace("/", ".");
            path = GetPayloadPath(path, token);
            JToken jToken = token.SelectToken(path);
            string valueAsString = null;
            // This reverses the "lamp" case of GetValueList. For path "lamp.state" and payload
            // {"lamp":"state1"}, no "state" exists below the string, so the parent value "state1"
            // is read and the address "state" is cut off, leaving "1". A parent value not starting
            // with the address gives null.
            if (jToken == null)
            {
                int lastDotIndex = path.LastIndexOf(".", StringComparison.Ordinal);
                if (lastDotIndex < 0)
                {
                    Log.Error("Could not find property " + path + " in topic " + topic);
                    return null;
                }
                string address = path.Substring(lastDotIndex + 1);
                path = path.Substring(0, lastDotIndex);
                jToken = token.SelectToken(path);
                var parentValue = jToken as JValue;
                if (parentValue != null)
                {
                    string s = parentValue.ToString(CultureInfo.InvariantCulture);
                    valueAsString = s.StartsWith(address) ? s.Substring(address.Length) : null;
                }
            }
            else
            {
                // An object or array at the path is not a JValue and gives null.
                valueAsString = (jToken as JValue)?.ToString(CultureInfo.InvariantCulture);
            }
            return ConvertPlainStringToElvisValue(valueAsString, datapointType);
        }

        /// <summary>
        /// Without a data type, the raw string is returned. A string that cannot be coerced becomes
        /// null, which OnMqttMsgPublishReceived caches but does not forward.
        /// </summary>
        private object ConvertPlainStringToElvisValue(string valueAsString, DatapointType datapointType)
        {
            object value = valueAsString;
            if (datapointType != null && datapointType.DataType != null)
            {
                try
                {
                    value = Property.CoerceValue(valueAsString, datapointType.DataType);
                }
                catch (Exception)
                {
                    value = null;
                }
            }
            return value;
        }

        #endregion

        #endregion

        /// <summary>
        /// QoS 1 by default and 2 for transient types. A "Q=n" word in the space-separated
        /// ProcessTypeInfo overrides both; for example, "Q=0" gives 0.
        /// </summary>
        private static byte GetQosLevel(DatapointType datapointType)
        {
            byte qosLevel = MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE;
            if (datapointType != null)
            {
                if ((datapointType.Attributes & DatapointAttribute.Transient) != 0)
                {
                    qosLevel = MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE;
                }

                if (!string.IsNullOrEmpty(datapointType.ProcessTypeInfo))
                {
                    string qos = datapointType.ProcessTypeInfo.Split(' ').FirstOrDefault(s => s.StartsWith("Q="));
                    if (qos != null)
                    {
                        qosLevel = Convert.ToByte(qos.Substring(2));
                    }
                }
            }

            return qosLevel;
        }

        /// <summary>
        /// The same addresses in the same order give the same id, so the broker can resume the kept
        /// session after a reconnect. The hash is printed as 16 hex digits; with no addresses it is
        /// "Elvis-0000000000000000".
        /// </summary>
        private string GetClientId()
        {
            long hash = 0;
            if (_receivingAddresses != null)
            {
                foreach (Tuple<string, byte> address in _receivingAddresses)
                {
                    hash = hash * 92821 + address.Item1.GetHashCode() + 31 * address.Item2;
                }
            }
            return "Elvis-" + hash.ToString("X16");
        }

        /// <summary>
        /// Deliberate disconnects detach this handler first, so reaching it means the link dropped
        /// unexpectedly.
        /// </summary>
        private void OnConnectionClosed(object sender, EventArgs args)
        {
            StopReconnectTimer();
            _client = null;
            OnStatusChanged(new StatusChangedEventArgs(false, null));
            if (_isOpen)
            {
                Log.WarnFormat("Connection to {0} lost; trying to reconnect in 30 sec", ConfigObject.HostName);
                StartReconnectTimer();
            }
        }

        private void OnMqttMsgSubscribed(object sender, MqttMsgSubscribedEventArgs args)
        {
            Log.Info("Subscribed");
        }

        /// <summary>
        /// Only publications from WriteValue are tracked. A failed one is still reported, but with
        /// a null value in place of the written one.
        /// </summary>
        private void OnMqttMsgPublished(object sender, MqttMsgPublishedEventArgs args)
        {
            try
            {
                ProcessValueReceiveInfo info;
                if (_pendingPublications.TryGetValue(args.MessageId, out info))
                {
                    _pendingPublications.Remove(args.MessageId);
                    if (!args.IsPublished)
                    {
                        Log.WarnFormat("Publish {0}={1} failed", info.Address, info.Value);
                        info = new ProcessValueReceiveInfo(info.Address, null, null, info.EventType);
                    }
                    OnProcessValueReceived(new ProcessValueReceivedEventArgs(new[] { info }));
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex);
            }
        }

        /// <summary>
        /// With a prefix, messages outside "Prefix/" are ignored, and the prefix and its slash are
        /// cut off so the topic matches the datapoint address. Values that decode to null are
        /// cached but not forwarded.
        /// </summary>
        private void OnMqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs args)
        {
            try
            {
                string topic = args.Topic;
                if (!string.IsNullOrEmpty(ConfigObject.Prefix))
                {
                    if (!topic.StartsWith(ConfigObject.Prefix + "/"))
                    {
                        // Not for this driver
                        return;
                    }
                    topic = topic.Substring(ConfigObject.Prefix.Length + 1);
                }

                DatapointType type = Port?.GetDatapointTypeFromAddress(topic);
                object value = ConvertPayloadToElvisValue(topic, args.Message, type);
                _values[topic] = value;

                if (value != null)
                {
                    OnProcessValueReceived(new ProcessValueReceivedEventArgs(topic, value, null, DebugProcessPortEventType.Receive));
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex);
            }
        }
    }
}

/*
 * Runs an MQTTDriver end to end against a broker shared by the whole class. It covers text and
 * JSON values, closing, reconnecting, config file errors, subscriptions without datapoints, QoS
 * and retain flags, and payloads that cannot be converted. Each test builds a DriverHost with its
 * own topic prefix and opens the driver. It then writes through the host or publishes with a
 * separate client, and waits on the host's recorded events. Broker topics are the prefix, a slash
 * and the datapoint address, while recorded events carry the address alone.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.MQTT;
using MQTTnet;
using MQTTnet.Protocol;
using Xunit;

namespace Lorvinor.Elvis.Tests
{
    /// <summary>
    /// xUnit creates one broker for all tests of this class and passes it to the constructor of
    /// each test instance.
    /// </summary>
    public class DriverTests : IClassFixture<MosquittoBroker>
    {
        private const DebugProcessPortEventType Send = DebugProcessPortEventType.Send;
        private const DebugProcessPortEventType Receive = DebugProcessPortEventType.Receive;
        private readonly MosquittoBroker _broker;
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty temporary
        /// data folder for config files.
        /// </summary>
        private readonly string _dataFolder = Directory.CreateTempSubdirectory().FullName;

        public DriverTests(MosquittoBroker broker)
        {
            _broker = broker;
        }

        private MQTTDriverConfiguration Configuration(string prefix, string configFile = null)
        {
            // Each test passes a distinct prefix, so tests sharing the broker don't receive each
            // other's topics.
            return new MQTTDriverConfiguration { HostName = "localhost", Port = _broker.Port, Prefix = prefix, ConfigFile = configFile };
        }

        [Fact]
        public void TextValueIsPublishedAndReceivedBack()
        {
            using (var host = new DriverHost(Configuration("text"), _dataFolder, DriverHost.Datapoint("room/temp", typeof(double)), DriverHost.Datapoint("room/on", typeof(bool))))
            {
                host.Driver.Open();
                Assert.True(host.WaitForStatus(true));

                host.Write("room/temp", 21.5);
                // The written value is expected twice for the same address: once as a Send event
                // and once back as a Receive event.
                Assert.Equal(21.5, host.WaitForValue(Send, "room/temp"));
                Assert.Equal(21.5, host.WaitForValue(Receive, "room/temp"));

                // The text "true", published under text/room/on, is expected for the address
                // room/on as a bool, the datapoint's type.
                DriverHost.Publish(_broker.Port, "text/room/on", "true");
                Assert.Equal(true, host.WaitForValue(Receive, "room/on"));
            }
        }

        [Fact]
        public void JsonPayloadIsFilledFromPatternAndRead()
        {
            // pattern.xml is named relative to the project data folder that the host gives the
            // port; its payload pattern has a temp and an on property, both null.
            File.WriteAllText(Path.Combine(_dataFolder, "pattern.xml"), "<MQTTDriverConfiguration ContentType=\"Json\" PayloadPattern='{\"temp\":null,\"on\":null}' />");
            var payloads = new ConcurrentQueue<MqttApplicationMessage>();
            // A host with a decimal comma: the JSON values are written and read without its culture
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The observer subscribes to every topic under json/ before the driver opens, to
            // capture the raw payloads.
            using (DriverHost.Observe(_broker.Port, "json/#", payloads))
            using (var host = new DriverHost(Configuration("json", "pattern.xml"), _dataFolder, DriverHost.Datapoint("sensor/temp", typeof(double)), DriverHost.Datapoint("sensor/on", typeof(bool))))
            {
                host.Driver.Open();

                host.Write("sensor/temp", 21.5);
                Assert.Equal(21.5, host.WaitForValue(Receive, "sensor/temp"));
                host.Write("sensor/on", true);
                Assert.Equal(true, host.WaitForValue(Receive, "sensor/on"));

                // The payload for sensor/on still carries temp 21.5 from the earlier write, so
                // values written before stay in the pattern; 21.5 is written with a dot despite
                // the de-DE culture.
                Assert.Equal("{\"temp\":21.5,\"on\":true}", DriverHost.WaitFor(() => payloads.FirstOrDefault(m => m.Topic == "json/sensor/on"))?.ConvertPayloadToString());
            }

            // A property named as the topic's parent holds the address and the value
            File.WriteAllText(Path.Combine(_dataFolder, "named.xml"), "<MQTTDriverConfiguration ContentType=\"Json\" PayloadPattern='{\"tank\":null}' />");
            using (var host = new DriverHost(Configuration("json", "named.xml"), _dataFolder, DriverHost.Datapoint("tank/level", typeof(double))))
            {
                host.Driver.Open();
                host.Write("tank/level", 0.75);
                Assert.Equal(0.75, host.WaitForValue(Receive, "tank/level"));
            }
        }

        [Fact]
        public void CloseReportsDisconnectedAndReceivesNoMore()
        {
            using (var host = new DriverHost(Configuration("close"), _dataFolder, DriverHost.Datapoint("door/open", typeof(bool))))
            {
                host.Driver.Open();
                Assert.True(host.WaitForStatus(true));

                host.Driver.Close();
                // Close is expected to have raised the disconnected status before it returns,
                // since the status is read without waiting.
                Assert.False(host.Statuses.Last());
                DriverHost.Publish(_broker.Port, "close/door/open", "true");
                // A fixed pause, since there is no event to wait for; a value arriving later than
                // 500 ms would go unnoticed.
                Thread.Sleep(500);
                // Nothing was written, so any recorded value could only come from the message
                // published after Close.
                Assert.Empty(host.Values);
            }
        }

        [Fact]
        public void ReconnectsAfterFailedOpenAndLostConnection()
        {
            // This test's own broker, so stopping it leaves the shared one alone; the test expects
            // it not to be running until Start.
            using (var broker = new MosquittoBroker(null, false))
            using (var host = new DriverHost(new MQTTDriverConfiguration { HostName = "localhost", Port = broker.Port, Prefix = "reconnect" }, _dataFolder, DriverHost.Datapoint("pump/speed", typeof(int))))
            {
                host.Driver.Open();
                // With the broker down, Open doesn't throw but raises exactly one disconnected
                // status.
                Assert.Equal(new[] { false }, host.Statuses);

                broker.Start();
                // Allows up to 40 seconds for the driver to reconnect with no call from the test.
                Assert.True(host.WaitForStatus(true, 40));

                broker.Stop();
                // Losing the broker must be reported as a disconnected status within five seconds.
                Assert.True(host.WaitForStatus(false));
                broker.Start();
                host.Write("pump/speed", 3);
                // The status is read without waiting, so the driver is expected to be connected
                // again by the time Write returns.
                Assert.True(host.Statuses.Last());
                Assert.Equal(3, host.WaitForValue(Send, "pump/speed"));
            }
        }

        [Fact]
        public void MissingConfigFileThrows()
        {
            using (var host = new DriverHost(Configuration("missing", "missing.xml"), _dataFolder))
            {
                // Open throws when the named config file doesn't exist in the project data folder.
                Assert.Throws<MessagingPortException>(() => host.Driver.Open());
                host.Driver.Port = null;
                // Without a port the driver has no project to look in, and Open must still throw.
                Assert.Throws<MessagingPortException>(() => host.Driver.Open());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WithoutReceivingDatapointsEveryTopicUnderThePrefixIsReceived(bool withPort)
        {
            using (var host = new DriverHost(Configuration("all"), _dataFolder))
            {
                // A null port covers a driver with no port at all; the host's port with an empty
                // list covers one without datapoints.
                host.Driver.Port = withPort ? host.Port : null;
                host.Driver.Open();
                DriverHost.Publish(_broker.Port, "all/any/topic", "text");
                // The recorded address is the topic without the prefix and its slash, and the
                // value stays the raw text, since no datapoint gives a type.
                Assert.Equal("text", host.WaitForValue(Receive, "any/topic"));
            }
        }

        /// <summary>
        /// No attributes expect QoS 1 and a retained message; Transient expects QoS 2 and no
        /// retain; Transient with ProcessTypeInfo "X=1 Q=0" expects QoS 0 and no retain.
        /// </summary>
        [Theory]
        [InlineData(DatapointAttribute.None, null, MqttQualityOfServiceLevel.AtLeastOnce, true)]
        [InlineData(DatapointAttribute.Transient, null, MqttQualityOfServiceLevel.ExactlyOnce, false)]
        [InlineData(DatapointAttribute.Transient, "X=1 Q=0", MqttQualityOfServiceLevel.AtMostOnce, false)]
        public void QosAndRetainFollowTheDatapointType(DatapointAttribute attributes, string processTypeInfo, MqttQualityOfServiceLevel qos, bool retain)
        {
            // The QoS name in the address gives each case its own topic, e.g.
            // qos/valve/AtLeastOnce.
            string address = "valve/" + qos;
            var messages = new ConcurrentQueue<MqttApplicationMessage>();
            using (DriverHost.Observe(_broker.Port, "qos/" + address, messages))
            using (var host = new DriverHost(Configuration("qos"), _dataFolder, DriverHost.Datapoint(address, typeof(string), attributes, processTypeInfo)))
            {
                host.Driver.Open();
                host.Write(address, "open");

                // The observer subscribed before the driver opened, so the first message it holds
                // is the one this write produced.
                MqttApplicationMessage message = DriverHost.WaitFor(() => messages.FirstOrDefault());
                Assert.Equal(qos, message.QualityOfServiceLevel);
                Assert.Equal(retain, message.Retain);
            }
        }

        [Fact]
        public void ReceivedTextThatCannotBeCoercedRaisesNothing()
        {
            using (var host = new DriverHost(Configuration("coerce"), _dataFolder, DriverHost.Datapoint("tank/level", typeof(double))))
            {
                host.Driver.Open();
                // Both payloads come from one client in order: "full" first, then "0.75".
                DriverHost.Publish(_broker.Port, "coerce/tank/level", "full", "0.75");

                Assert.Equal(0.75, host.WaitForValue(Receive, "tank/level"));
                // "full" can't be converted to double, and exactly one value is recorded, so it
                // raised no event while the message after it was still handled.
                Assert.Single(host.Values);
            }
        }
    }
}

/*
 * Test support that stands in for the Elvis server around an MQTTDriver and for outside MQTT
 * clients. DriverHost wires a driver to a port built from the given datapoints and a project data
 * folder. It records every status and value event the driver raises in concurrent queues and polls
 * those queues with WaitFor, because events may arrive on other threads. Observe and Publish use
 * separate MQTTnet clients against a broker: Observe captures what the driver publishes, and
 * Publish sends messages the driver should receive.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.MQTT;
using Lorvinor.Elvis.Server;
using MQTTnet;
using Xunit;

// One test at a time: the config file suggestions' parallel query holds the thread pool for seconds, which delays the MQTT clients of other tests
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvinor.Elvis.Tests
{
    /// <summary>
    /// Joins an MQTTDriver to its configuration and datapoints as the Elvis server does, and records its events
    /// </summary>
    public sealed class DriverHost : IDisposable
    {
        public DriverHost(MQTTDriverConfiguration configuration, string projectDataFolder, params Datapoint[] datapoints)
        {
            // The project handler points at a data file inside projectDataFolder; the tests rely
            // on the driver finding relative config file names in that folder, and the file itself
            // need not exist.
            Port = new ProcessPort(new ServerProjectHandler { ProjectDataUrl = Path.Combine(projectDataFolder, "test.elvisproj") });
            // Each datapoint is wrapped as a connected datapoint, the form in which the port hands
            // datapoints to the driver.
            Port.Datapoints.AddRange(datapoints.Select(d => new ConnectedDatapoint { Item = d }));
            ProcessDriver driver = Driver;
            driver.ConfigObject = configuration;
            driver.Port = Port;
            // The handlers are attached before any Open, so the status event raised by Open is
            // recorded.
            Driver.StatusChanged += (sender, e) => Statuses.Enqueue(e.IsConnected);
            // One event can carry several values; each is queued separately, in arrival order.
            Driver.ProcessValueReceived += (sender, e) => Array.ForEach(e.Values, Values.Enqueue);
        }

        /// <summary>
        /// Created by the property initializer, which runs before the constructor body uses Driver.
        /// </summary>
        public MQTTDriver Driver { get; } = new MQTTDriver();

        public ProcessPort Port { get; }

        public ConcurrentQueue<bool> Statuses { get; } = new ConcurrentQueue<bool>();

        public ConcurrentQueue<ProcessValueReceiveInfo> Values { get; } = new ConcurrentQueue<ProcessValueReceiveInfo>();

        public static Datapoint Datapoint(string address, Type dataType, DatapointAttribute attributes = DatapointAttribute.None, string processTypeInfo = null)
        {
            var datapoint = new Datapoint { DatapointType = new DatapointType { DataType = dataType, Attributes = attributes, ProcessTypeInfo = processTypeInfo } };
            // Exactly one address, marked Receive, so the same address is used for writing and for
            // received values.
            datapoint.ProcessAddresses.Add(new ProcessAddress { Address = address, Receive = true });
            return datapoint;
        }

        public void Write(string address, object value)
        {
            // Passes the datapoint type the port finds for the address, as the server does; an
            // address that no datapoint carries gives a null type.
            Driver.WriteValue(address, value, Port.GetDatapointTypeFromAddress(address));
        }

        /// <summary>
        /// The first recorded value of that event type and address, waiting for it up to five seconds
        /// </summary>
        public object WaitForValue(DebugProcessPortEventType eventType, string address)
        {
            // A recorded value that is itself null reads the same as a timeout, since both give
            // null.
            return WaitFor(() => Values.FirstOrDefault(v => v.EventType == eventType && v.Address == address))?.Value;
        }

        public bool WaitForStatus(bool isConnected, int seconds = 5)
        {
            // Only the latest status counts, and the queue itself serves as the non-null result;
            // an empty queue reads as false, so waiting for false succeeds at once before any
            // event.
            return WaitFor(() => Statuses.LastOrDefault() == isConnected ? Statuses : null, seconds) != null;
        }

        /// <summary>
        /// Polls probe every 20 ms until it gives a non-null result or the time is up. The probe
        /// runs at least once, even with zero seconds, and null is returned on timeout.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, int seconds = 5) where T : class
        {
            var watch = Stopwatch.StartNew();
            T result;
            while ((result = probe()) == null && watch.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(20);
            }
            return result;
        }

        /// <summary>
        /// A client of the tests' own (MQTT 5, retain flag as published) that records the messages of a topic filter
        /// </summary>
        public static IMqttClient Observe(int port, string topicFilter, ConcurrentQueue<MqttApplicationMessage> messages)
        {
            IMqttClient client = new MqttClientFactory().CreateMqttClient();
            // The handler is attached before connecting and subscribing, so no message delivered
            // right after the subscription is missed.
            client.ApplicationMessageReceivedAsync += e =>
            {
                messages.Enqueue(e.ApplicationMessage);
                return System.Threading.Tasks.Task.CompletedTask;
            };
            client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("localhost", port).Build()).Wait();
            // Subscribing at QoS 2 lets each message arrive at the QoS it was published with.
            // retainAsPublished keeps the publisher's retain flag, which the broker would
            // otherwise clear on live delivery, and the QoS test compares both.
            client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(topicFilter, MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce, retainAsPublished: true).Build()).Wait();
            // The caller owns the connected client and disposes it.
            return client;
        }

        public static void Publish(int port, string topic, params string[] payloads)
        {
            // Uses a new client for each call and takes the full topic, prefix included; each
            // payload is published at QoS 1 and awaited, in order, before disconnecting.
            using (IMqttClient client = new MqttClientFactory().CreateMqttClient())
            {
                client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("localhost", port).Build()).Wait();
                foreach (string payload in payloads)
                {
                    client.PublishStringAsync(topic, payload, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce).Wait();
                }
                client.DisconnectAsync().Wait();
            }
        }

        public void Dispose()
        {
            // Only closes the driver; clients from Observe are disposed by their callers.
            Driver.Close();
        }
    }
}

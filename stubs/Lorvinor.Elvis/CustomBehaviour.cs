// Stand-in for the Elvis SDK (Lorvinor.Elvis.CustomBehaviour, .Server): only the members the drivers and their hosts call. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour.Designer;

namespace Lorvinor.Elvis.CustomBehaviour
{
    /// <summary>
    /// Names the configuration type of a process driver
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigObjectTypeAttribute : Attribute
    {
        public ConfigObjectTypeAttribute(Type configObjectType)
        {
            ConfigObjectType = configObjectType;
        }

        public Type ConfigObjectType { get; }
    }

    /// <summary>
    /// The configuration of a process driver, an item of the designer project it is edited in
    /// </summary>
    public class ProcessDriverConfiguration : IDesignerItem
    {
        public IDesignerProject Project { get; set; }
    }

    /// <summary>
    /// A process driver: the server sets its configuration and port, opens it, writes values and listens to its events
    /// </summary>
    public abstract class ProcessDriver
    {
        public ProcessDriverConfiguration ConfigObject { get; set; }

        public ProcessPort Port { get; set; }

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        public event EventHandler<ProcessValueReceivedEventArgs> ProcessValueReceived;

        public virtual void Open()
        {
        }

        public virtual void Close()
        {
        }

        public abstract void WriteValue(string address, object value, DatapointType datapointType);

        protected void OnStatusChanged(StatusChangedEventArgs args)
        {
            StatusChanged?.Invoke(this, args);
        }

        protected void OnProcessValueReceived(ProcessValueReceivedEventArgs args)
        {
            ProcessValueReceived?.Invoke(this, args);
        }
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(bool isConnected, string message)
        {
            IsConnected = isConnected;
            Message = message;
        }

        public bool IsConnected { get; }

        public string Message { get; }
    }

    public class ProcessValueReceivedEventArgs : EventArgs
    {
        public ProcessValueReceivedEventArgs(ProcessValueReceiveInfo[] values)
        {
            Values = values;
        }

        public ProcessValueReceivedEventArgs(string address, object value, DateTime? timestamp, DebugProcessPortEventType eventType)
            : this(new[] { new ProcessValueReceiveInfo(address, value, timestamp, eventType) })
        {
        }

        public ProcessValueReceiveInfo[] Values { get; }
    }

    /// <summary>
    /// The port that joins a driver to the datapoints of a project
    /// </summary>
    public class ProcessPort
    {
        public ProcessPort(object projectHandler)
        {
            Item = new ProcessPortItem { Project = new Project { ProjectHandler = projectHandler } };
        }

        public ProcessPortItem Item { get; }

        public List<ConnectedDatapoint> Datapoints { get; } = new List<ConnectedDatapoint>();

        public IEnumerable<ConnectedDatapoint> GetConnectedDatapoints()
        {
            return Datapoints;
        }

        public DatapointType GetDatapointTypeFromAddress(string address)
        {
            return Datapoints.FirstOrDefault(d => d.Item.ProcessAddresses.Any(a => a.Address == address))?.Item.DatapointType;
        }
    }

    public class ProcessPortItem
    {
        public Project Project { get; set; }
    }

    public class Project
    {
        public object ProjectHandler { get; set; }
    }

    public class ConnectedDatapoint
    {
        public Datapoint Item { get; set; }
    }
}

namespace Lorvinor.Elvis.Server
{
    public class ServerProjectHandler
    {
        /// <summary>
        /// The path of the project's data file; its folder is the project data folder
        /// </summary>
        public string ProjectDataUrl { get; set; }
    }
}

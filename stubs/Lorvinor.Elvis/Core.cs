// Stand-in for the Elvis SDK (Lorvinor.Elvis.Core): only the members the drivers call. Not the real product.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Lorvinor.Elvis.Core
{
    public interface IElvisLog
    {
        void Info(object message);

        void Warn(object message);

        void Error(object message);

        void InfoFormat(string format, params object[] args);

        void WarnFormat(string format, params object[] args);

        void ErrorFormat(string format, params object[] args);
    }

    /// <summary>
    /// Hands out loggers that write to the console
    /// </summary>
    public static class ElvisLogManager
    {
        public static IElvisLog GetLogger(Type type)
        {
            return new ConsoleLog(type.Name);
        }

        private class ConsoleLog : IElvisLog
        {
            private readonly string _name;

            public ConsoleLog(string name)
            {
                _name = name;
            }

            public void Info(object message) => Write("INFO", message);

            public void Warn(object message) => Write("WARN", message);

            public void Error(object message) => Write("ERROR", message);

            public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));

            public void WarnFormat(string format, params object[] args) => Write("WARN", string.Format(format, args));

            public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));

            private void Write(string level, object message)
            {
                Exception exception = message as Exception;
                Console.WriteLine("{0} {1}: {2}", level, _name, exception != null ? exception.GetType().Name + ": " + exception.Message : message);
            }
        }
    }

    [Flags]
    public enum DatapointAttribute
    {
        None = 0,
        Transient = 1
    }

    public class DatapointType
    {
        public Type DataType { get; set; }

        public DatapointAttribute Attributes { get; set; }

        public string ProcessTypeInfo { get; set; }
    }

    public class ProcessAddress
    {
        public string Address { get; set; }

        public bool Receive { get; set; }
    }

    public class Datapoint
    {
        public DatapointType DatapointType { get; set; }

        public List<ProcessAddress> ProcessAddresses { get; } = new List<ProcessAddress>();
    }

    public static class Property
    {
        /// <summary>
        /// Converts a text to the given type (invariant culture); throws when it can't
        /// </summary>
        public static object CoerceValue(string value, Type type)
        {
            return value == null ? null : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }
    }

    public enum SecurityRelevanceLevel
    {
        Medium,
        Secret
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SecurityRelevantAttribute : Attribute
    {
        public SecurityRelevantAttribute(SecurityRelevanceLevel level)
        {
            Level = level;
        }

        public SecurityRelevanceLevel Level { get; }
    }

    public enum DebugProcessPortEventType
    {
        Send,
        Receive
    }

    public class ProcessValueReceiveInfo
    {
        public ProcessValueReceiveInfo(string address, object value, DateTime? timestamp, DebugProcessPortEventType eventType)
        {
            Address = address;
            Value = value;
            Timestamp = timestamp;
            EventType = eventType;
        }

        public string Address { get; }

        public object Value { get; }

        public DateTime? Timestamp { get; }

        public DebugProcessPortEventType EventType { get; }
    }

    public class ProcessPortException : Exception
    {
        public ProcessPortException(string message) : base(message)
        {
        }
    }

    public class MessagingPortException : ProcessPortException
    {
        public MessagingPortException(string message, bool isRecoverable) : base(message)
        {
            IsRecoverable = isRecoverable;
        }

        public bool IsRecoverable { get; }
    }
}

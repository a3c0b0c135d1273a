// Example host of the Elvis drivers: does the Elvis server's part ("server") or the Elvis designer's part ("designer") and no more.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lorvinor.Elvis.Artnet;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.CustomBehaviour.Designer;
using Lorvinor.Elvis.MQTT;
using Lorvinor.Elvis.Server;
using Microsoft.Windows.Design.Metadata;

namespace Lorvinor.Elvis.Example
{
    public static class Program
    {
        /// <summary>
        /// Dispatches on the first argument: "server" returns the Server exit code (0, or 1 when
        /// opening fails), and "designer" always returns 0. Anything else, including no arguments
        /// (FirstOrDefault gives null), prints the usage and returns 2.
        /// </summary>
        public static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "server":
                    return Server(args.Skip(1));
                case "designer":
                    // Only the second argument is used as the project folder. Without it null is
                    // passed, and Designer leaves the configuration's Project unset.
                    Designer(args.Length > 1 ? args[1] : null);
                    return 0;
                default:
                    Console.WriteLine("usage: example server [Name=Value ...] [address[:Type] ...] | example designer [project folder]");
                    return 2;
            }
        }

        /// <summary>
        /// Opens the MQTT driver with the configuration and datapoints of the arguments, writes each line "address value" of the input, closes at its end
        /// </summary>
        private static int Server(IEnumerable<string> args)
        {
            var configuration = new MQTTDriverConfiguration();
            // The port collects one datapoint per address argument in the loop below. The driver
            // is only given the port after all arguments are read.
            var port = new ProcessPort(new ServerProjectHandler { ProjectDataUrl = Path.Combine(AppContext.BaseDirectory, "example.elvisproj") });
            foreach (string arg in args)
            {
                // Splits at the first '=' only, so a value may itself contain '='. For example,
                // "Name=a=b" gives name "Name" and value "a=b". An argument with no '=' is taken
                // as a datapoint instead.
                string[] parts = arg.Split('=', 2);
                if (parts.Length == 2)
                {
                    // The name must match a public property of MQTTDriverConfiguration exactly.
                    // The value text goes through that property type's TypeConverter with the
                    // invariant culture, so numbers use '.' as the decimal mark.
                    PropertyInfo property = typeof(MQTTDriverConfiguration).GetProperty(parts[0]);
                    property.SetValue(configuration, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(parts[1]));
                    continue;
                }
                // Splits at the first ':', so the address is everything before it. For example,
                // "room/temp:Double" gives address "room/temp" with type System.Double, and
                // "room/temp" alone gives System.String. An unknown type name throws, because
                // GetType is called with throwOnError set to true.
                parts = arg.Split(':', 2);
                var datapoint = new Datapoint { DatapointType = new DatapointType { DataType = Type.GetType("System." + (parts.Length == 2 ? parts[1] : "String"), true) } };
                datapoint.ProcessAddresses.Add(new ProcessAddress { Address = parts[0], Receive = true });
                port.Datapoints.Add(new ConnectedDatapoint { Item = datapoint });
            }

            ProcessDriver driver = new MQTTDriver();
            driver.ConfigObject = configuration;
            driver.Port = port;
            // Both handlers are attached before Open, so status changes and values raised during
            // Open are also printed.
            driver.StatusChanged += (sender, e) => Console.WriteLine("Status: {0}", e.IsConnected ? "connected" : "disconnected");
            driver.ProcessValueReceived += (sender, e) =>
            {
                foreach (ProcessValueReceiveInfo info in e.Values)
                {
                    // The invariant culture keeps the output the same on every machine, e.g. a
                    // double 21.5 prints as "21.5". The type name is empty when the value is null.
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} = {2} ({3})", info.EventType, info.Address, info.Value, info.Value?.GetType().Name));
                }
            };
            try
            {
                // Only ProcessPortException is turned into exit code 1. Any other exception from
                // Open is not caught here.
                driver.Open();
            }
            catch (ProcessPortException e)
            {
                Console.WriteLine("Open failed: {0}", e.Message);
                return 1;
            }

            string line;
            // Reads until end of input, when ReadLine returns null. Each line is handled
            // independently, and a bad line never ends the loop.
            while ((line = Console.ReadLine()) != null)
            {
                // Splits at the first space, so "room/temp 21.5" writes "21.5" to "room/temp", and
                // a string value may contain spaces. The address must be one given as an argument,
                // or the port finds no datapoint type for it.
                string[] parts = line.Split(' ', 2);
                DatapointType datapointType = port.GetDatapointTypeFromAddress(parts[0]);
                if (parts.Length < 2 || datapointType == null)
                {
                    Console.WriteLine("Not written: \"{0}\" is not \"address value\" with a datapoint's address", line);
                    continue;
                }
                try
                {
                    // The text is coerced to the datapoint's DataType before writing. Format or
                    // argument errors from coercion or writing are reported and the next line is
                    // read; other exceptions are not caught.
                    driver.WriteValue(parts[0], Property.CoerceValue(parts[1], datapointType.DataType), datapointType);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException)
                {
                    Console.WriteLine("Not written: {0}", e.Message);
                }
            }
            // Lets the broker's answers to the last writes arrive
            Thread.Sleep(1000);
            driver.Close();
            return 0;
        }

        /// <summary>
        /// Prints the attribute tables of the design assemblies and the ConfigFile suggestions for a configuration edited in the project folder
        /// </summary>
        private static void Designer(string projectFolder)
        {
            // Only these two configuration types are looked up in the attribute tables.
            Type[] configurationTypes = { typeof(MQTTDriverConfiguration), typeof(ArtnetDriverConfiguration) };
            TypeConverterAttribute configFileConverter = null;
            // Every *.Design.dll next to the executable is loaded. Each of its types that
            // implements IProvideAttributeTable is created, with non-public constructors allowed,
            // and its table is printed.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.Design.dll"))
            {
                foreach (Type providerType in Assembly.LoadFrom(file).GetTypes().Where(t => typeof(IProvideAttributeTable).IsAssignableFrom(t)))
                {
                    AttributeTable table = ((IProvideAttributeTable)Activator.CreateInstance(providerType, true)).AttributeTable;
                    foreach (Type type in configurationTypes)
                    {
                        foreach (PropertyInfo property in type.GetProperties())
                        {
                            List<Attribute> attributes = table.GetCustomAttributes(type, property.Name).ToList();
                            if (attributes.Any())
                            {
                                Console.WriteLine("{0}.{1}: {2}", type.Name, property.Name, string.Join(" | ", attributes.Select(Describe)));
                            }
                            if (type == typeof(MQTTDriverConfiguration) && property.Name == "ConfigFile")
                            {
                                // When several tables give ConfigFile a TypeConverterAttribute,
                                // the last one found wins. A table without one keeps the earlier
                                // value through the ?? operator.
                                configFileConverter = attributes.OfType<TypeConverterAttribute>().FirstOrDefault() ?? configFileConverter;
                            }
                        }
                    }
                }
            }

            var configuration = new MQTTDriverConfiguration();
            if (projectFolder != null)
            {
                // The project points at Document.elvis inside the folder, resolved to a full path
                // against the current directory.
                configuration.Project = new DesignerProject(Path.Combine(Path.GetFullPath(projectFolder), "Document.elvis"));
            }
            var converter = (TypeConverter)Activator.CreateInstance(Type.GetType(configFileConverter.ConverterTypeName, true));
            // The context wraps the configuration, whose Project is set only when a folder was
            // given, so the converter sees the same configuration a designer would be editing.
            Console.WriteLine("ConfigFile suggestions: {0}", string.Join(", ", converter.GetStandardValues(new DesignerTypeDescriptorContext(configuration)).Cast<string>()));
        }

        /// <summary>
        /// Four known attribute kinds are shown as kind and value; any other attribute shows only
        /// its type name. A TypeConverterAttribute's type name is resolved to show its short name,
        /// which throws if the type cannot be loaded.
        /// </summary>
        private static string Describe(Attribute attribute)
        {
            switch (attribute)
            {
                case CategoryAttribute category:
                    return "Category: " + category.Category;
                case DisplayNameAttribute displayName:
                    return "DisplayName: " + displayName.DisplayName;
                case DescriptionAttribute description:
                    return "Description: " + description.Description;
                case TypeConverterAttribute converter:
                    return "TypeConverter: " + Type.GetType(converter.ConverterTypeName, true).Name;
                default:
                    return attribute.GetType().Name;
            }
        }
    }
}

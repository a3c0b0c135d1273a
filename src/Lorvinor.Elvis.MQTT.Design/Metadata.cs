/*
 * Supplies designer metadata for MQTTDriverConfiguration. A callback registered for that type
 * gives each listed property browsable, category, display name and description attributes, all
 * under the MQTT category. The ConfigFile property also gets a type converter that suggests XML
 * file names. The converter searches the install folder and the nearest ancestor folder of the
 * open project document that holds an .elvisproj file. It keeps the XML files whose first four
 * lines contain an opening tag named after the configuration type being edited, then removes
 * duplicate names and sorts them.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Microsoft.Windows.Design.Metadata;
using Lorvinor.Elvis.ComponentModel;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.CustomBehaviour.Designer;
using Lorvinor.Elvis.DesignExtensibility;
using System.Linq;

namespace Lorvinor.Elvis.MQTT.Design
{
    using Properties;

    internal class Metadata : IProvideAttributeTable
    {
        /// <summary>
        /// Each call names a property by string, so renaming a property on MQTTDriverConfiguration
        /// silently leaves it without this metadata.
        /// </summary>
        private void MQTTDriverConfigurationCallback(AttributeCallbackBuilder builder)
        {
            // ConfigFile is the only property given a TypeConverter, which turns its editor into a
            // list of suggested file names; the other properties get display metadata only.
            builder.AddCustomAttributes(
                "ConfigFile",
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_MQTT),
                new DisplayNameAttribute(Resources.PropertyDisplayName_MQTTDriverConfiguration_ConfigFile),
                new DescriptionAttribute(Resources.PropertyDescription_MQTTDriverConfiguration_ConfigFile),
                new TypeConverterAttribute(typeof(AvailableGenericProcessDriverConfigsTypeConverter))
            );

            builder.AddCustomAttributes(
                "HostName",
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_MQTT),
                new DisplayNameAttribute(Resources.PropertyDisplayName_HostName),
                new DescriptionAttribute(Resources.PropertyDescription_HostName)
            );

            builder.AddCustomAttributes(
                "Port",
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_MQTT),
                new DisplayNameAttribute(Resources.PropertyDisplayName_Port),
                new DescriptionAttribute(Resources.PropertyDescription_Port)
            );

            builder.AddCustomAttributes(
                "Secure",
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_MQTT),
                new DisplayNameAttribute(Resources.PropertyDisplayName_Secure),
                new DescriptionAttribute(Resources.PropertyDescription_Secure)
            );

            builder.AddCustomAttributes(
                "CertificateStore",
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_MQTT),
                new DisplayNameAttribute(Resources.PropertyDisplayName_CertificateStore),
                new DescriptionAttribute(Resources.PropertyDescription_CertificateStore)
            );

            builder.AddCustomAttributes(
                "ClientCertificateName",
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_MQTT),
                new DisplayNameAttribute(Resources.PropertyDisplayName_ClientCertificateName),
                new DescriptionAttribute(Resources.PropertyDescription_ClientCertificateName)
            );

            builder.AddCustomAttributes(
                "UserName",
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_MQTT),
                new DisplayNameAttribute(Resources.PropertyDisplayName_UserName),
                new DescriptionAttribute(Resources.PropertyDescription_UserName)
            );

            builder.AddCustomAttributes(
                "Password",
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_MQTT),
                new DisplayNameAttribute(Resources.PropertyDisplayName_Password),
                new DescriptionAttribute(Resources.PropertyDescription_Password)
            );

            builder.AddCustomAttributes(
                "Prefix",
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_MQTT),
                new DisplayNameAttribute(Resources.PropertyDisplayName_Prefix),
                new DescriptionAttribute(Resources.PropertyDescription_Prefix)
            );
        }

        public AttributeTable AttributeTable
        {
            get
            {
                AttributeTableBuilder builder = new AttributeTableBuilder();
                // The callback is registered here rather than run, and the builder invokes it for
                // MQTTDriverConfiguration. A fresh table is built on every read of this property.
                builder.AddCallback(typeof(MQTTDriverConfiguration), MQTTDriverConfigurationCallback);
                return builder.CreateTable();
            }
        }

        /// <summary>
        /// Provides the list of available driver configuration files
        /// </summary>
        public class AvailableGenericProcessDriverConfigsTypeConverter : StringSuggestionsTypeConverter
        {
            /// <summary>
            /// Gets the installation folder
            /// </summary>
            private static string InstallRoot
            {
                get
                {
                    return ElvisDesignerInfo.InstallRoot;
                }
            }

            #region StringSuggestionsTypeConverter implementation

            /// <inheritdoc />
            protected override IEnumerable<string> GetStrings(ITypeDescriptorContext context)
            {
                // The install root is always searched, even when no project folder can be found.
                List<string> folders = new List<string>
                {
                    InstallRoot
                };

                string configTypeName;

                if (context.Instance != null)
                {
                    // The runtime type name of the edited object becomes the XML element name
                    // searched for. One type name is mapped to a different element name first.
                    configTypeName = context.Instance.GetType().Name;
                    if (configTypeName == "WebRequestMessagingDriverConfiguration")
                        configTypeName = "WebRequestMessagingDriverConfig";

                    string sourceFile = null;

                    // The project document path is found in one of two ways, depending on whether
                    // the instance is an IDesignerItem. Any failure is swallowed and leaves
                    // sourceFile null, so only the install root is searched.
                    IDesignerItem item = context.Instance as IDesignerItem;
                    if (item != null)
                    {
                        try
                        {
                            dynamic project = item.Project;
                            sourceFile = project.Document.FileName;
                        }
                        catch { }
                    }
                    else
                    try
                    {
                        dynamic designer = context.Instance;
                        IServiceProvider sp = designer.Store as IServiceProvider;
                        if (sp != null)
                        {
                            object project = sp.GetService(typeof(IDesignerProject));
                            if (project != null)
                            {
                                dynamic designerProject = project;
                                sourceFile = designerProject.Document.FileName;
                            }
                        }
                    }
                    catch { }

                    if (sourceFile != null)
                    {
                        // Walks upward from the document's folder and stops at the first folder
                        // holding an .elvisproj file. For C:\A\B\x.doc it checks C:\A\B, then
                        // C:\A, then C:\. GetDirectoryName returns null past the root, which ends
                        // the loop.
                        for (string parent = Path.GetDirectoryName(sourceFile); parent != null; parent = Path.GetDirectoryName(parent))
                        {
                            if (Directory.GetFiles(parent, "*.elvisproj").Length != 0)
                            {
                                folders.Add(parent);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // With no instance to inspect, files with a GenericProcessDriverConfiguration
                    // element are suggested.
                    configTypeName = "GenericProcessDriverConfiguration";
                }

                // Files from both folders are tested in parallel, with at most 10 at once. Because
                // only file names are kept, a name found in both folders appears once. OrderBy
                // restores a stable alphabetical order after the unordered parallel step. Errors
                // from Directory.GetFiles are not caught here.
                return folders.
                    SelectMany(folder => Directory.GetFiles(folder, "*.xml")).
                    AsParallel().
                    WithDegreeOfParallelism(10).
                    Where(configFile => IsConfigFile(configFile, configTypeName)).
                    Select(Path.GetFileName).
                    Distinct().
                    OrderBy(name => name);
            }

            /// <summary>
            /// Reads at most the first four lines and stops early at end of file. The test is a
            /// substring match, so for typeName "MQTTDriverConfiguration" a line containing
            /// "&lt;MQTTDriverConfigurationX" also matches. Files that cannot be opened or read
            /// count as not matching.
            /// </summary>
            private static bool IsConfigFile(string fileName, string typeName)
            {
                try
                {
                    using (StreamReader streamReader = File.OpenText(fileName))
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            string line = streamReader.ReadLine();
                            if (line == null)
                                break;

                            if (line.Contains("<" + typeName))
                                return true;
                        }
                    }
                }
                catch (Exception)
                {
                }

                return false;
            }

            #endregion
        }
    }
}

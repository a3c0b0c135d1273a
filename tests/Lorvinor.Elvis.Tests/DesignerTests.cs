/*
 * Checks the designer metadata that the design assemblies give the MQTT and Artnet driver
 * configurations, and the configuration file suggestions offered for the MQTT driver's ConfigFile
 * property. Attributes loads the design assembly as the designer does and reads the attribute
 * table's entries for one member of one type. ConfigFileSuggestions builds on Attributes: it
 * creates the ConfigFile converter and asks it for standard values, with the edited configuration
 * as context. The last test sets the static install folder and builds a temporary folder tree, so
 * the suggestions can be compared with known files.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Lorvinor.Elvis.Artnet;
using Lorvinor.Elvis.CustomBehaviour.Designer;
using Lorvinor.Elvis.DesignExtensibility;
using Lorvinor.Elvis.MQTT;
using Microsoft.Windows.Design.Metadata;
using Xunit;

namespace Lorvinor.Elvis.Tests
{
    public class DesignerTests
    {
        private const string ConfigFileText = "<?xml version=\"1.0\"?>\n<MQTTDriverConfiguration ContentType=\"Text\" PayloadPattern=\"x\" />";

        /// <summary>
        /// The attributes that the design assembly of the configuration's assembly gives a member, found as the designer finds them
        /// </summary>
        private static Attribute[] Attributes(Type configurationType, string memberName)
        {
            // The design assembly is found by name only, as the configuration assembly's simple
            // name plus ".Design"; Load throws if no such assembly can be found.
            Assembly design = Assembly.Load(configurationType.Assembly.GetName().Name + ".Design");
            // Single throws unless exactly one type in the design assembly implements
            // IProvideAttributeTable, so a second provider would break every test here.
            Type provider = design.GetTypes().Single(t => typeof(IProvideAttributeTable).IsAssignableFrom(t));
            // The true argument lets Activator use a non-public parameterless constructor; a
            // member the table has no entry for gives an empty array here, not null.
            return ((IProvideAttributeTable)Activator.CreateInstance(provider, true)).AttributeTable.GetCustomAttributes(configurationType, memberName).ToArray();
        }

        private static string[] ConfigFileSuggestions(MQTTDriverConfiguration configuration)
        {
            // The converter is named as a string in its TypeConverterAttribute, so it is resolved
            // with Type.GetType and throwOnError true: a name that doesn't resolve fails with an
            // exception rather than a null.
            string converterName = Attributes(typeof(MQTTDriverConfiguration), "ConfigFile").OfType<TypeConverterAttribute>().Single().ConverterTypeName;
            var converter = (TypeConverter)Activator.CreateInstance(Type.GetType(converterName, true));
            // The context carries the edited configuration as Instance, so the converter can reach
            // that configuration's project; the strings are compared in the order the converter
            // returns them.
            return converter.GetStandardValues(new DesignerTypeDescriptorContext(configuration)).Cast<string>().ToArray();
        }

        [Fact]
        public void MqttTableGivesEveryPropertyCategoryNameDescriptionAndConfigFileTheConverter()
        {
            Attribute[] configFile = Attributes(typeof(MQTTDriverConfiguration), "ConfigFile");
            Assert.Equal("Configuration File", configFile.OfType<DisplayNameAttribute>().Single().DisplayName);
            Assert.Equal("The process driver configuration file", configFile.OfType<DescriptionAttribute>().Single().Description);
            // Reflection full names join a nested type to its outer type with '+', so this
            // requires a nested class of that name, whatever class it is nested in.
            Assert.EndsWith("+AvailableGenericProcessDriverConfigsTypeConverter", Type.GetType(configFile.OfType<TypeConverterAttribute>().Single().ConverterTypeName).FullName);

            // Each of the nine properties must carry exactly one category, display name and
            // description attribute, since Single throws on none and on several.
            foreach (string property in new[] { "ConfigFile", "HostName", "Port", "Secure", "CertificateStore", "ClientCertificateName", "UserName", "Password", "Prefix" })
            {
                Attribute[] attributes = Attributes(typeof(MQTTDriverConfiguration), property);
                Assert.Equal("MQTT", attributes.OfType<CategoryAttribute>().Single().Category);
                Assert.NotEmpty(attributes.OfType<DisplayNameAttribute>().Single().DisplayName);
                Assert.NotEmpty(attributes.OfType<DescriptionAttribute>().Single().Description);
            }
        }

        [Fact]
        public void ArtnetTableNamesAndDescribesLocalAddressAndMask()
        {
            Attribute[] address = Attributes(typeof(ArtnetDriverConfiguration), "LocalIpAddress");
            Attribute[] mask = Attributes(typeof(ArtnetDriverConfiguration), "LocalSubnetMask");
            Assert.Equal("Local IP Address", address.OfType<DisplayNameAttribute>().Single().DisplayName);
            Assert.Equal("Local Subnet Mask", mask.OfType<DisplayNameAttribute>().Single().DisplayName);
            // Only the display names are fixed; the descriptions just have to be present and not
            // empty.
            Assert.NotEmpty(address.OfType<DescriptionAttribute>().Single().Description);
            Assert.NotEmpty(mask.OfType<DescriptionAttribute>().Single().Description);
        }

        [Fact]
        public void ConfigFileSuggestionsAreTheConfigFilesOfInstallRootAndProjectFolder()
        {
            // A fresh temporary tree: install stands for the designer's install folder, project
            // for the folder holding the .elvisproj file, and diagrams for a subfolder holding the
            // edited document.
            string root = Directory.CreateTempSubdirectory().FullName;
            string install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            string project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName;
            string diagrams = Directory.CreateDirectory(Path.Combine(project, "diagrams")).FullName;
            File.WriteAllText(Path.Combine(install, "b.xml"), ConfigFileText);
            File.WriteAllText(Path.Combine(install, "shared.xml"), ConfigFileText);
            // artnet.xml has another root element, so it must not be suggested for an MQTT
            // configuration.
            File.WriteAllText(Path.Combine(install, "artnet.xml"), "<?xml version=\"1.0\"?>\n<ArtnetDriverConfiguration />");
            // shared.xml also exists in the install folder, yet the expected list holds it only
            // once.
            File.WriteAllText(Path.Combine(project, "shared.xml"), ConfigFileText);
            // a.xml has its root element on the fourth line, behind two comments, and carries no
            // attributes, yet it is expected among the suggestions; late.xml below has its root on
            // the fifth line and is expected to be left out.
            File.WriteAllText(Path.Combine(project, "a.xml"), "<?xml version=\"1.0\"?>\n<!-- 2 -->\n<!-- 3 -->\n<MQTTDriverConfiguration />");
            File.WriteAllText(Path.Combine(project, "late.xml"), "<?xml version=\"1.0\"?>\n<!-- 2 -->\n<!-- 3 -->\n<!-- 4 -->\n<MQTTDriverConfiguration />");
            File.WriteAllText(Path.Combine(project, "plant.elvisproj"), "");
            // The converter reads the install folder from this static property, which stays set
            // after the test.
            ElvisDesignerInfo.InstallRoot = install;

            // The document lies one folder below the .elvisproj file, yet the expected list
            // includes a.xml from the project folder.
            var edited = new MQTTDriverConfiguration { Project = new DesignerProject(Path.Combine(diagrams, "Document.elvis")) };
            // The expected list is sorted by name and merges both folders: a.xml from the project,
            // b.xml from the install folder, and shared.xml from both.
            Assert.Equal(new[] { "a.xml", "b.xml", "shared.xml" }, ConfigFileSuggestions(edited));
            // A configuration with no project gets only the install folder's files.
            Assert.Equal(new[] { "b.xml", "shared.xml" }, ConfigFileSuggestions(new MQTTDriverConfiguration()));
        }
    }
}

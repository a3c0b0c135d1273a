namespace Lorvinor.Elvis.Artnet.Design
{
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;

    using Lorvinor.Elvis.Artnet.Design.Properties;
    using Microsoft.Windows.Design.Metadata;

    /// <summary>
    /// Provides attribution information for an assembly's subtypes.
    /// </summary>
    internal class Metadata : IProvideAttributeTable
    {
        /// <summary>
        /// Defines property descriptions for ArtnetDriverConfiguration class.
        /// </summary>
        /// <param name="builder">The attribute builder</param>
        private void ArtnetDriverConfigurationCallback(AttributeCallbackBuilder builder)
        {
            // Property names are plain strings and must match the property names exactly; renaming
            // a property is not caught at compile time.
            builder.AddCustomAttributes(
                "LocalIpAddress",
                new DisplayNameAttribute(Resources.PropertyDisplayName_LocalIpAddress),
                new DescriptionAttribute(Resources.PropertyDescription_LocalIpAddress));

            builder.AddCustomAttributes(
                "LocalSubnetMask",
                new DisplayNameAttribute(Resources.PropertyDisplayName_LocalSubnetMask),
                new DescriptionAttribute(Resources.PropertyDescription_LocalSubnetMask));
        }
        
        /// <summary>
        /// Constructs and returns the attribute hash table.
        /// </summary>
        public AttributeTable AttributeTable
        {
            // Each read builds a new table rather than caching one.
            get
            {
                var builder = new AttributeTableBuilder();
                // The callback is not run here; the designer calls it later, when it first needs
                // attributes for this type.
                builder.AddCallback(typeof(ArtnetDriverConfiguration), ArtnetDriverConfigurationCallback);
                return builder.CreateTable();
            }
        }
    }
}

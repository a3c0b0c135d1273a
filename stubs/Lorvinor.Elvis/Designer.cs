// Stand-in for the Elvis designer SDK (Lorvinor.Elvis.ComponentModel, .CustomBehaviour.Designer, .DesignExtensibility): only the members the design assemblies call. Not the real product.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Lorvinor.Elvis.ComponentModel
{
    /// <summary>
    /// Offers the strings of <see cref="GetStrings"/> as the standard values of a property
    /// </summary>
    public abstract class StringSuggestionsTypeConverter : StringConverter
    {
        protected abstract IEnumerable<string> GetStrings(ITypeDescriptorContext context);

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(GetStrings(context).ToArray());
        }
    }
}

namespace Lorvinor.Elvis.CustomBehaviour.Designer
{
    /// <summary>
    /// The project open in the designer
    /// </summary>
    public interface IDesignerProject
    {
    }

    /// <summary>
    /// The designer's project object, with the document it was opened from
    /// </summary>
    public class DesignerProject : IDesignerProject
    {
        public DesignerProject(string fileName)
        {
            Document = new DesignerDocument(fileName);
        }

        public DesignerDocument Document { get; }
    }

    /// <summary>
    /// The context the designer's property grid hands a type converter: the edited object
    /// </summary>
    public class DesignerTypeDescriptorContext : ITypeDescriptorContext
    {
        public DesignerTypeDescriptorContext(object instance)
        {
            Instance = instance;
        }

        public object Instance { get; }

        public IContainer Container => null;

        public PropertyDescriptor PropertyDescriptor => null;

        public object GetService(Type serviceType) => null;

        public bool OnComponentChanging() => true;

        public void OnComponentChanged()
        {
        }
    }

    public class DesignerDocument
    {
        public DesignerDocument(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    public interface IDesignerItem
    {
        IDesignerProject Project { get; }
    }
}

namespace Lorvinor.Elvis.DesignExtensibility
{
    public static class ElvisDesignerInfo
    {
        /// <summary>
        /// The designer's installation folder
        /// </summary>
        public static string InstallRoot { get; set; } = AppContext.BaseDirectory;
    }
}

// Stand-in for Visual Studio's designer extensibility (Microsoft.Windows.Design.Metadata): only the members the design assemblies and their host call. Not the real library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Windows.Design.Metadata
{
    /// <summary>
    /// Implemented by the class of a design assembly that tells the designer the attributes of its types
    /// </summary>
    public interface IProvideAttributeTable
    {
        AttributeTable AttributeTable { get; }
    }

    public delegate void AttributeCallback(AttributeCallbackBuilder builder);

    /// <summary>
    /// Attributes added to the members of one type
    /// </summary>
    public class AttributeCallbackBuilder
    {
        private readonly Type _type;
        private readonly Dictionary<Tuple<Type, string>, List<Attribute>> _attributes;

        internal AttributeCallbackBuilder(Type type, Dictionary<Tuple<Type, string>, List<Attribute>> attributes)
        {
            _type = type;
            _attributes = attributes;
        }

        public void AddCustomAttributes(string memberName, params Attribute[] attributes)
        {
            var key = Tuple.Create(_type, memberName);
            if (!_attributes.ContainsKey(key))
            {
                _attributes[key] = new List<Attribute>();
            }
            _attributes[key].AddRange(attributes);
        }
    }

    public class AttributeTableBuilder
    {
        private readonly List<Tuple<Type, AttributeCallback>> _callbacks = new List<Tuple<Type, AttributeCallback>>();

        public void AddCallback(Type type, AttributeCallback callback)
        {
            _callbacks.Add(Tuple.Create(type, callback));
        }

        public AttributeTable CreateTable()
        {
            var attributes = new Dictionary<Tuple<Type, string>, List<Attribute>>();
            foreach (var callback in _callbacks)
            {
                callback.Item2(new AttributeCallbackBuilder(callback.Item1, attributes));
            }
            return new AttributeTable(attributes);
        }
    }

    public class AttributeTable
    {
        private readonly Dictionary<Tuple<Type, string>, List<Attribute>> _attributes;

        internal AttributeTable(Dictionary<Tuple<Type, string>, List<Attribute>> attributes)
        {
            _attributes = attributes;
        }

        /// <summary>
        /// The attributes the table adds to a member of a type
        /// </summary>
        public IEnumerable<Attribute> GetCustomAttributes(Type type, string memberName)
        {
            List<Attribute> attributes;
            return _attributes.TryGetValue(Tuple.Create(type, memberName), out attributes) ? attributes : Enumerable.Empty<Attribute>();
        }
    }
}

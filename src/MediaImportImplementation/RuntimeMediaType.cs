/*
 * Extends the media type model with its resolved runtime type, a registry of settable properties
 * keyed by exact name, and a lazily built delegate that routes processing into ImportProcessor's
 * generic path. With a null runtime type the registry and the delegate stay null, so the members
 * that use them can't be called.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using EPiServer.Integration.Models;

namespace EPiServer.Integration.MediaImportImplementation
{
    internal class RuntimeMediaType : MediaType
    {
        private readonly Lazy<ImportProcessor.ProcessMediaTypedDelegate> _processMediaTyped;
        private readonly Dictionary<string, RuntimeProperty> _properties;

        public Type RuntimeType { get; private set; }

        public RuntimeMediaType(Models.MediaType source, Type runtimeType)
            : base(source)
        {
            RuntimeType = runtimeType;

            if (runtimeType != null)
            {
                // The delegate is built by reflection on first use and then reused for every item
                // of this type.
                _processMediaTyped = new Lazy<ImportProcessor.ProcessMediaTypedDelegate>(() =>
                            ImportProcessor.CreateProcessMediaDelegateFor(runtimeType));

                _properties = new Dictionary<string, RuntimeProperty>(StringComparer.Ordinal);
            }
            else
            {
                _processMediaTyped = null;
                _properties = null;
            }
        }

        public void RegisterProperty(System.Reflection.PropertyInfo property)
        {
            // Dictionary.Add throws when the same property name is registered twice.
            _properties.Add(property.Name, new RuntimeProperty(RuntimeType, property));
        }

        public bool HasProperty(string name)
        {
            return _properties.ContainsKey(name);
        }

        /// <summary>
        /// Values are not converted: a boxed int for a long property gives false, since
        /// assignability is checked against the value's exact type.
        /// </summary>
        public bool CanSetProperty(string name, object value)
        {
            RuntimeProperty registered;
            // Null can be set on a reference or nullable type only.
            bool result = _properties.TryGetValue(name, out registered)
                && (value == null
                    ? !registered.Type.IsValueType || Nullable.GetUnderlyingType(registered.Type) != null
                    : registered.Type.IsAssignableFrom(value.GetType()));
            return result;
        }

        public void SetProperty(string name, object instance, object value)
        {
            // An unregistered name throws KeyNotFoundException, so callers check HasProperty
            // first.
            _properties[name].SetValue(instance, value);
        }

        public void ProcessMediaTyped(ImportProcessor instance, Models.Media media)
        {
            _processMediaTyped.Value(instance, this, media);
        }

        private class RuntimeProperty
        {
            private readonly Lazy<Action<object, object>> _setter;

            public Type Type { get; private set; }

            public RuntimeProperty(Type contentType, PropertyInfo property)
            {
                Type = property.PropertyType;
                // The setter is compiled once, on the first SetValue, into casts of the instance
                // to the content type and of the value to the property type, followed by a call to
                // the setter.
                _setter = new Lazy<Action<object, object>>(() =>
                    {
                        // Only a public setter is found; without one, building the setter fails on
                        // first use.
                        var setMethod = property.GetSetMethod();
                        var instanceParameter = Expression.Parameter(typeof(object));
                        var valueParameter = Expression.Parameter(typeof(object));

                        var methodCall = Expression.Call(
                            instance: Expression.Convert(instanceParameter, contentType),
                            method: setMethod,
                            arguments: Expression.Convert(valueParameter, property.PropertyType));

                        var lambda = Expression.Lambda<Action<object, object>>(methodCall, instanceParameter, valueParameter);
                        return lambda.Compile();
                    });
            }

            public void SetValue(object instance, object value)
            {
                _setter.Value(instance, value);
            }
        }
    }
}

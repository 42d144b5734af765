// Stand-in for the Crestron Home driver SDK's values and enums (Crestron.DeviceDrivers.EntityModel):
// only the members the Eldenix driver and the example host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>A property value or command argument: bool, long, double, string, a dictionary or an array.</summary>
    public struct DriverEntityValue
    {
        readonly object _value;

        public DriverEntityValue(bool value) { _value = value; }
        public DriverEntityValue(long value) { _value = value; }
        public DriverEntityValue(double value) { _value = value; }
        public DriverEntityValue(string value) { _value = value; }
        internal DriverEntityValue(IDictionary<string, DriverEntityValue?> entries) { _value = entries; }
        internal DriverEntityValue(DriverEntityValue?[] items) { _value = items; }

        public T GetValue<T>() { return (T)GetValue(typeof(T)); }

        /// <summary>Converts the value to the type asked for: text is read invariantly, an enum by name.</summary>
        public object GetValue(Type type)
        {
            if (_value == null || type.IsInstanceOfType(_value)) return _value;
            if (type.IsEnum) return Enum.Parse(type, Convert.ToString(_value, CultureInfo.InvariantCulture), true);
            return Convert.ChangeType(_value, type, CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            switch (_value)
            {
                case null: return "null";
                case bool b: return b ? "true" : "false";
                case IDictionary<string, DriverEntityValue?> d:
                    return "{" + string.Join(", ", d.Select(e => e.Key + ": " + Text(e.Value))) + "}";
                case DriverEntityValue?[] a: return "[" + string.Join(", ", a.Select(Text)) + "]";
                default: return Convert.ToString(_value, CultureInfo.InvariantCulture);
            }
        }

        static string Text(DriverEntityValue? v) { return v.HasValue ? v.Value.ToString() : "null"; }
    }

    public enum DriverEntityValueType { Dictionary }

    /// <summary>A 0..1 range moved in steps of the given size.</summary>
    public sealed class DriverEntityValueRelativeRange
    {
        public DriverEntityValueRelativeRange(double step) { Step = step; }
        [SDK.EntityModel.Attributes.EntityProperty(Id = "step")] public double Step { get; private set; }
    }

    public enum DeviceUxCategory { Light, Shade, Hvac, Other }
    public enum SceneControllerSceneType { Unknown }
    public enum SceneControllerSaveError { Denied }
    public enum LightTypeVariant { Load }
    /// <summary>High: a button is pressed and held; Low: it is released.</summary>
    public enum CommandFunction { High, Low }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>What an Apply of the configuration gives back: the error of each item that failed.</summary>
    public sealed class ConfigurationItemErrors
    {
        /// <summary>message: a text for the whole view, not shown by this stand-in.</summary>
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string message)
        {
            ItemErrors = itemErrors ?? new Dictionary<string, string>();
        }

        public IDictionary<string, string> ItemErrors { get; private set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    using Crestron.DeviceDrivers.EntityModel;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EntityDataTypeAttribute : Attribute { public string Id { get; set; } }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
        public string RelativeRangeProperty { get; set; }
        public double RangeMinimum { get; set; }
        public double RangeMaximum { get; set; }
        public double RangeStepSize { get; set; }
        public string[] AvailableValues { get; set; }
        public string[] AvailableValuesLabels { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute { public string Id { get; set; } }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string RelativeRangeProperty { get; set; }
        public bool OptionalFeature { get; set; }
        /// <summary>A command run without this argument gets DefaultValue.</summary>
        public bool OptionalParameter { get; set; }
        public object DefaultValue { get; set; }
        public string Units { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
        public bool Programmable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute { public bool Programmable { get; set; } }
}

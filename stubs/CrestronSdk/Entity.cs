// Stand-in for the Crestron Home driver SDK's entity model (Crestron.DeviceDrivers.SDK.EntityModel):
// only the members the Eldenix driver and the example host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A command of an entity, run with the host's arguments.</summary>
    public abstract class DriverEntityCommand
    {
        public abstract object Execute(IList<DriverEntityValue?> args);
    }

    /// <summary>
    /// An entity whose [EntityProperty] properties and [EntityCommand] methods are found by their ids.
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        readonly Dictionary<string, Func<object>> _properties = new Dictionary<string, Func<object>>();
        readonly Dictionary<string, DriverEntityCommand> _commands = new Dictionary<string, DriverEntityCommand>();

        internal event Action<string, DriverEntityValue?> PropertyChanged;
        internal event Action<IEnumerable<ConfigurableDriverEntity>, IEnumerable<string>> SubControllersChanged;

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            foreach (var p in GetType().GetProperties())
            {
                var a = p.GetCustomAttribute<EntityPropertyAttribute>();
                if (a != null) _properties[a.Id ?? p.Name] = () => p.GetValue(this);
            }
            foreach (var m in GetType().GetMethods())
            {
                var a = m.GetCustomAttribute<EntityCommandAttribute>();
                if (a != null) _commands[a.Id] = new MethodCommand(this, m);
            }
        }

        public string ControllerId { get; private set; }

        /// <summary>Adds a property whose value the given UI definition holds.</summary>
        protected void AddProperty(object owner, string propertyId, UiDefinitionProperty property)
        {
            _properties[propertyId] = () => property.Value;
        }

        protected void AddCommand(object owner, string commandId, DriverEntityCommand command)
        {
            _commands[commandId] = command;
        }

        /// <summary>The command with this id, or null.</summary>
        protected DriverEntityCommand GetCommand(string commandId)
        {
            DriverEntityCommand command;
            return _commands.TryGetValue(commandId, out command) ? command : null;
        }

        protected void NotifyPropertyChanged(string propertyId, DriverEntityValue? value)
        {
            var h = PropertyChanged; if (h != null) h(propertyId, value);
        }

        protected void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removed)
        {
            var h = SubControllersChanged; if (h != null) h(added, removed);
        }

        protected DriverEntityValue CreateValueForEntries(IDictionary entries) { return ToValue(entries).Value; }
        protected DriverEntityValue CreateValueForObjects(IEnumerable items) { return ToValue(items).Value; }

        public virtual void Dispose() { }

        internal IEnumerable<string> PropertyIds { get { return _properties.Keys; } }

        internal DriverEntityValue? ReadProperty(string propertyId)
        {
            Func<object> read;
            if (!_properties.TryGetValue(propertyId, out read)) throw new KeyNotFoundException("No property " + propertyId);
            return ToValue(read());
        }

        internal DriverEntityValue? RunCommand(string commandId, IList<DriverEntityValue?> args)
        {
            var command = GetCommand(commandId);
            if (command == null) throw new KeyNotFoundException("No command " + commandId);
            return ToValue(command.Execute(args));
        }

        /// <summary>Data types and extension objects become dictionaries of their [EntityProperty] members.</summary>
        internal static DriverEntityValue? ToValue(object o)
        {
            switch (o)
            {
                case null: return null;
                case DriverEntityValue v: return v;
                case bool b: return new DriverEntityValue(b);
                case string s: return new DriverEntityValue(s);
                case Enum e: return new DriverEntityValue(e.ToString());
                case double d: return new DriverEntityValue(d);
                case IDictionary d:
                    var entries = new Dictionary<string, DriverEntityValue?>();
                    foreach (DictionaryEntry e in d) entries[e.Key.ToString()] = ToValue(e.Value);
                    return new DriverEntityValue(entries);
                case IEnumerable items: return new DriverEntityValue(items.Cast<object>().Select(ToValue).ToArray());
            }
            if (o.GetType().IsPrimitive) return new DriverEntityValue(Convert.ToInt64(o));
            var members = new Dictionary<string, DriverEntityValue?>();
            foreach (var p in o.GetType().GetProperties())
            {
                var a = p.GetCustomAttribute<EntityPropertyAttribute>();
                if (a != null) members[a.Id ?? p.Name] = ToValue(p.GetValue(o));
            }
            return new DriverEntityValue(members);
        }

        sealed class MethodCommand : DriverEntityCommand
        {
            readonly object _target;
            readonly MethodInfo _method;

            public MethodCommand(object target, MethodInfo method) { _target = target; _method = method; }

            public override object Execute(IList<DriverEntityValue?> args)
            {
                var parameters = _method.GetParameters();
                var values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    var type = parameters[i].ParameterType;
                    var a = parameters[i].GetCustomAttribute<EntityParameterAttribute>();
                    if (args != null && i < args.Count && args[i].HasValue) values[i] = args[i].Value.GetValue(type);
                    else if (a != null && a.OptionalParameter)
                        values[i] = a.DefaultValue == null ? null : Convert.ChangeType(a.DefaultValue, type);
                    else throw new ArgumentException("Missing argument " + parameters[i].Name);
                }
                try { return _method.Invoke(_target, values); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            }
        }
    }

    /// <summary>An item of an extension's list; its [EntityProperty] members are its fields.</summary>
    public abstract class ExtensionObject { }

    /// <summary>The content of a UI definition file; a missing or malformed file is logged as an error.</summary>
    public sealed class UiDefinitionProperty
    {
        public UiDefinitionProperty(string path, IComponentLogger logger)
        {
            try
            {
                var text = File.ReadAllText(path);
                XDocument.Parse(text);
                Value = text;
            }
            catch (Exception e) { logger.Error("UI definition {0}: {1}", path, e.Message); }
        }

        public string Value { get; private set; }
    }

    /// <summary>A built-in extension command: its first argument names what to run, the rest are handed on.</summary>
    public abstract class ExtensionCommandExecutor : DriverEntityCommand
    {
        readonly Func<string, DriverEntityCommand> _getCommand;
        readonly IComponentLogger _logger;

        protected ExtensionCommandExecutor(Func<string, DriverEntityCommand> getCommand, IComponentLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        /// <summary>The id of the entity's command that the first argument names.</summary>
        protected abstract string CommandIdFor(string id);

        public override object Execute(IList<DriverEntityValue?> args)
        {
            var id = args.Count > 0 && args[0].HasValue ? args[0].Value.GetValue<string>() : "";
            var command = id.Length == 0 ? null : _getCommand(CommandIdFor(id));
            if (command == null) { _logger.Error("Unknown command for {0}", id); return null; }
            return command.Execute(args.Skip(1).ToList());
        }
    }

    /// <summary>extension:doCommand &lt;commandId&gt; [args...]: runs that command of the entity.</summary>
    public sealed class ExtensionDoCommandExecutor : ExtensionCommandExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, DriverEntityCommand> getCommand, IComponentLogger logger)
            : base(getCommand, logger) { }

        protected override string CommandIdFor(string id) { return id; }
    }

    /// <summary>extension:setPropertyValue &lt;propertyId&gt; &lt;value&gt;: runs the entity's "set" + PropertyId command.</summary>
    public sealed class ExtensionSetPropertyValueExecutor : ExtensionCommandExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, DriverEntityCommand> getCommand, IComponentLogger logger)
            : base(getCommand, logger) { }

        protected override string CommandIdFor(string id) { return "set" + char.ToUpperInvariant(id[0]) + id.Substring(1); }
    }

    /// <summary>One item of the configuration view.</summary>
    public sealed class ConfigurationItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public string Default { get; set; }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        public IList<ConfigurationItem> Items { get; private set; }

        /// <summary>Reads the configuration view, the driver's embedded resource ending in ConfigurationView.json.</summary>
        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            var items = new List<ConfigurationItem>();
            var assembly = resources.Assembly;
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("ConfigurationView.json"));
            if (name != null)
                using (var stream = assembly.GetManifestResourceStream(name))
                    items = JsonSerializer.Deserialize<List<ConfigurationItem>>(stream,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return new DataDrivenConfigurationControllerArgs { Items = items };
        }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply, Import }

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args) { Items = args.Items; }

        public IList<ConfigurationItem> Items { get; private set; }

        /// <summary>Applies a set of item values; gives the items' errors, or null.</summary>
        public abstract ConfigurationItemErrors Apply(ApplyConfigurationAction action, IDictionary<string, DriverEntityValue?> values);
    }

    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        /// <summary>validate and cancel are not used by this stand-in.</summary>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            object validate, object cancel) : base(args)
        {
            _apply = apply;
        }

        public override ConfigurationItemErrors Apply(ApplyConfigurationAction action, IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, null, values);
        }
    }
}

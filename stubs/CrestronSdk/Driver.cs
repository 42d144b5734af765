// Stand-in for the Crestron Home driver SDK's driver hosting (Crestron.DeviceDrivers.SDK): what the
// host loads through the entry point, and the controller through which it reads and runs the entities.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    public sealed class DriverControllerCreationArgs
    {
        public string DriverDataDirectoryPath { get; set; }
        /// <summary>Where the host writes the driver's log lines.</summary>
        public Action<string> Log { get; set; } = Console.WriteLine;
    }

    public interface IComponentLogger
    {
        void Info(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public sealed class DriverLogger
    {
        readonly Action<string> _write;

        internal DriverLogger(Action<string> write) { _write = write; }

        public IComponentLogger GetComponentLogger(string prefix, string name) { return new ComponentLogger(_write, prefix + name); }

        sealed class ComponentLogger : IComponentLogger
        {
            readonly Action<string> _write;
            readonly string _name;

            public ComponentLogger(Action<string> write, string name) { _write = write; _name = name; }

            public void Info(string format, params object[] args) { Write("Info", format, args); }
            public void Warning(string format, params object[] args) { Write("Warning", format, args); }
            public void Error(string format, params object[] args) { Write("Error", format, args); }

            void Write(string level, string format, object[] args)
            {
                _write(level + " " + _name + ": " + string.Format(format, args));
            }
        }
    }

    public sealed class DriverImplementationResources
    {
        public DriverLogger Logger { get; private set; }
        /// <summary>The driver's assembly, whose embedded resources are the driver's.</summary>
        public Assembly Assembly { get; private set; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType)
        {
            return new DriverImplementationResources { Logger = new DriverLogger(args.Log), Assembly = driverType.Assembly };
        }
    }

    /// <summary>An entity published under a controller id, with its configuration view if it has one.</summary>
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity,
            DataDrivenConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string ControllerId { get; private set; }
        public ReflectedAttributeDriverEntity Entity { get; private set; }
        public DataDrivenConfigurationController ConfigurationController { get; private set; }
    }

    /// <summary>What the host holds of a loaded driver.</summary>
    public abstract class DriverController : IDisposable
    {
        /// <summary>controller id, property id, new value</summary>
        public event Action<string, string, DriverEntityValue?> PropertyChanged;
        /// <summary>controller id, true when added, false when removed</summary>
        public event Action<string, bool> DeviceChanged;

        /// <summary>Every property of a controller, by id.</summary>
        public abstract IDictionary<string, DriverEntityValue?> GetProperties(string controllerId);
        public abstract DriverEntityValue? GetProperty(string controllerId, string propertyId);
        /// <summary>Runs a command; gives what it returns.</summary>
        public abstract DriverEntityValue? RunCommand(string controllerId, string commandId, IList<DriverEntityValue?> args);
        public abstract DataDrivenConfigurationController GetConfigurationController(string controllerId);
        public abstract void Dispose();

        protected void OnPropertyChanged(string controllerId, string propertyId, DriverEntityValue? value)
        {
            var h = PropertyChanged; if (h != null) h(controllerId, propertyId, value);
        }

        protected void OnDeviceChanged(string controllerId, bool added)
        {
            var h = DeviceChanged; if (h != null) h(controllerId, added);
        }
    }

    /// <summary>Keeps the root and the current device drivers by controller id and routes the host's calls to them.</summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        readonly Dictionary<string, ConfigurableDriverEntity> _entities = new Dictionary<string, ConfigurableDriverEntity>();

        public DispatchingDeviceController(ConfigurableDriverEntity rootEntity, DriverControllerCreationArgs args, object options)
        {
            Attach(rootEntity);
        }

        void Attach(ConfigurableDriverEntity e)
        {
            var id = e.ControllerId;
            lock (_entities) _entities[id] = e;
            e.Entity.PropertyChanged += (propertyId, value) => OnPropertyChanged(id, propertyId, value);
            e.Entity.SubControllersChanged += OnSubControllers;
        }

        void OnSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removed)
        {
            foreach (var id in removed ?? Enumerable.Empty<string>())
            {
                lock (_entities) _entities.Remove(id);
                OnDeviceChanged(id, false);
            }
            foreach (var e in added ?? Enumerable.Empty<ConfigurableDriverEntity>())
            {
                Attach(e);
                OnDeviceChanged(e.ControllerId, true);
            }
        }

        ConfigurableDriverEntity Find(string controllerId)
        {
            ConfigurableDriverEntity e;
            lock (_entities)
                if (_entities.TryGetValue(controllerId, out e)) return e;
            throw new KeyNotFoundException("No controller " + controllerId);
        }

        public override IDictionary<string, DriverEntityValue?> GetProperties(string controllerId)
        {
            var entity = Find(controllerId).Entity;
            return entity.PropertyIds.ToList().ToDictionary(id => id, entity.ReadProperty);
        }

        public override DriverEntityValue? GetProperty(string controllerId, string propertyId)
        {
            return Find(controllerId).Entity.ReadProperty(propertyId);
        }

        public override DriverEntityValue? RunCommand(string controllerId, string commandId, IList<DriverEntityValue?> args)
        {
            return Find(controllerId).Entity.RunCommand(commandId, args);
        }

        public override DataDrivenConfigurationController GetConfigurationController(string controllerId)
        {
            return Find(controllerId).ConfigurationController;
        }

        public override void Dispose()
        {
            List<ConfigurableDriverEntity> all;
            lock (_entities) { all = _entities.Values.ToList(); _entities.Clear(); }
            foreach (var e in all) e.Entity.Dispose();
        }
    }
}

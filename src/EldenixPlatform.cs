/*
 * Turns the configuration view's host, port, user and listen id into direct settings, starts an
 * EldenixClient with them, and publishes what that client reports as Crestron entities.
 * ApplyConfigurationItems stores and checks the values, then StartClient replaces any earlier
 * client and subscribes to its events, dropping most events from a client that is no longer
 * current. OnHome rebuilds the table of children under _lock, keyed by a cleaned controller id,
 * and republishes managed devices and scenes. OnValue and OnOnline reach the children through the
 * same lock. RefreshDevices sets IsRefreshing, and a later home or going offline clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Eldenix.Core;

/// The Eldenix platform driver - one per house. Connects to the Eldenix server as a
/// third-party controller, discovers the devices, and publishes each one as its
/// own sub-driver. Scenes go to a Scene Controller sub-driver of their own.
public class EldenixPlatform : ReflectedAttributeDriverEntity
{
    // The configuration view pieces. These ids name the configuration view's items and must
    // match the keys ApplyConfigurationItems receives.
    public const string HostItem   = "_Host_";
    /// <summary>
    /// The port is kept as a long because the configuration value is read as one, and it is cast to
    /// int only when building the address.
    /// </summary>
    public const string PortItem   = "_Port_";
    public const string UserItem   = "EldenixUserId";
    public const string ListenItem = "EldenixListenId";

    private const string ScenesControllerId = "eldenix-scenes";

    private readonly IComponentLogger _logger;
    private readonly IComponentLogger _childLogger;
    private readonly string _dataDirectory;

    private EldenixClient _client;
    private EldenixActions _actions;
    private EldenixScenes _scenesChild;

    private readonly object _lock = new object();
    private readonly Dictionary<string, EldenixChild> _children = new Dictionary<string, EldenixChild>();
    private readonly EldenixSettings _settings = new EldenixSettings();

    // What the configuration view holds between Applies. Defaults stand until an Apply supplies
    // a value; an item left out of a later Apply keeps its last value.
    private string _host = "server.example";
    private string _user = "";
    private string _listenId = "";
    private long _port = 443;

    public EldenixPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources) : base("$root")
    {
        // Two loggers: this one for the platform and client, the other handed to the children that
        // take one.
        _logger = resources.Logger.GetComponentLogger("OTHR - ", "Eldenix");
        _childLogger = resources.Logger.GetComponentLogger("OTHR - ", "EldenixDevices");
        _dataDirectory = args.DriverDataDirectoryPath;

        var controllerArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);
        // Only the apply delegate is supplied; the other two hooks are left null.
        ConfigurationController = new DelegateDataDrivenConfigurationController(
            controllerArgs, ApplyConfigurationItems, null, null);

        // Both dictionaries start empty so the properties are never null before the first home
        // arrives.
        ManagedDevices = new Dictionary<string, PlatformManagedDevice>();
        Scenes = new Dictionary<string, SceneControllerScene>();
    }

    internal Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController ConfigurationController { get; private set; }

    // ---- platform:* -------------------------------------------------------

    [EntityProperty(Id = "platform:managedDevices",
        Type = DriverEntityValueType.Dictionary, ItemTypeRef = "platform:ManagedDevice")]
    public IDictionary<string, PlatformManagedDevice> ManagedDevices { get; private set; }

    /// <summary>
    /// True from RefreshDevices until the next home is handled or the connection goes offline.
    /// </summary>
    [EntityProperty(Id = "platform:isRefreshing")]
    public bool IsRefreshing { get; private set; }

    /// <summary>Pull the whole house afresh - re-reads every device and scene, and
    /// re-creates a device whose kind has changed (a plug that has become a dimmer).
    /// For changes that must be taken now rather than waited for.</summary>
    [EntityCommand(Id = "platform:refreshDevices")]
    public void RefreshDevices()
    {
        // _client is read once so the null check and the request use the same client, even if an
        // Apply replaces it meanwhile; a refresh already in progress is not requested again.
        var client = _client;
        if (client == null || IsRefreshing) return;
        // Set before the request, so a home that arrives quickly still finds it set and clears it.
        SetRefreshing(true);
        client.RequestHome();
    }

    // ---- onlineIndicator --------------------------------------------------

    [EntityProperty(Id = "onlineIndicator:isOnline")]
    public bool IsOnline { get; private set; }

    // ---- sceneController:* ------------------------------------------------

    [EntityProperty(Id = "sceneController:scenes")]
    public IDictionary<string, SceneControllerScene> Scenes { get; private set; }

    [EntityCommand(Id = "sceneController:recallScene")]
    public void RecallScene(string sceneId)
    {
        var client = _client;
        if (client == null || string.IsNullOrEmpty(sceneId)) return;
        client.PlayScene(sceneId);
    }

    // Scenes are made in the Eldenix app, so saving one from here is refused.
    [EntityCommand(Id = "sceneController:saveScene")]
    public SceneControllerSceneSaveResult SaveScene(
        string sceneId, [EntityParameter(OptionalParameter = true, OptionalFeature = true)] string name)
    {
        // Every save is answered Denied, whatever the scene id.
        return new SceneControllerSceneSaveResult(sceneId, SceneControllerSaveError.Denied,
            "Eldenix scenes are made in the Eldenix app");
    }

    // ---- Configuration ----------------------------------------------------

    private ConfigurationItemErrors ApplyConfigurationItems(
        Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId,
        IDictionary<string, DriverEntityValue?> values)
    {
        // An Import changes nothing and reports no errors; returning null means no item failed.
        if (action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.Import) return null;

        var host = Read(values, HostItem);
        DriverEntityValue? portValue;
        // The port is changed only when the Apply supplies a value for it.
        if (values.TryGetValue(PortItem, out portValue) && portValue.HasValue) _port = portValue.Value.GetValue<long>();
        var user = Read(values, UserItem);
        var listenId = Read(values, ListenItem);

        // A null from Read means the item was absent, so the last value stands; values are trimmed
        // before they are stored.
        if (host != null) _host = host.Trim();
        if (user != null) _user = user.Trim();
        if (listenId != null) _listenId = listenId.Trim();

        var settings = EldenixSettings.Direct(_host, (int)_port, _user, _listenId);

        // Checks run in order (user, listen id, then address), and only the first failure is
        // reported. The stored fields above keep their new values even when a check fails.
        if (_user.Length == 0)
        {
            return new ConfigurationItemErrors(new Dictionary<string, string> { { UserItem, "Copy the User from the Eldenix portal (3rd party connection)" } }, null);
        }
        if (_listenId.Length == 0)
        {
            return new ConfigurationItemErrors(
                new Dictionary<string, string> { { ListenItem, "Copy the Listen ID from the Eldenix portal (3rd party connection)" } }, null);
        }
        Uri ws;
        if (!Uri.TryCreate(settings.WebSocketUrl, UriKind.Absolute, out ws))
        {
            return new ConfigurationItemErrors(new Dictionary<string, string> { { HostItem, "Not a valid host name or address" } }, null);
        }

        // Copied only after every check passes, so a failing Apply leaves the running client as it
        // was.
        _settings.WebSocketUrl = settings.WebSocketUrl;
        _settings.Identifier = settings.Identifier;
        _settings.ProjectId = settings.ProjectId;

        // Runs on every successful Apply, even when nothing changed, so the connection is always
        // rebuilt.
        StartClient();
        return null;
    }

    /// <summary>
    /// Returns null when the key is missing or carries no value.
    /// </summary>
    private static string Read(IDictionary<string, DriverEntityValue?> values, string key)
    {
        DriverEntityValue? value;
        if (!values.TryGetValue(key, out value) || !value.HasValue) return null;
        return value.Value.GetValue<string>();
    }

    private void StartClient()
    {
        // The old client is disposed before the new one is made, so two connections are never
        // started together.
        var old = _client;
        if (old != null) old.Dispose();

        // The client gets its own copy, so a later Apply that writes to _settings does not change
        // a client that is already running.
        var settings = new EldenixSettings
        {
            WebSocketUrl = _settings.WebSocketUrl,
            Identifier = _settings.Identifier,
            ProjectId = _settings.ProjectId,
        };

        var client = new EldenixClient(settings, s => _logger.Info("{0}", s));
        _client = client;
        _actions = new EldenixActions(client);

        // Each handler compares against _client so that late events from a replaced client are
        // ignored; Problem is only logged, so it needs no such check.
        client.HomeReceived += home => { if (ReferenceEquals(_client, client)) OnHome(home); };
        client.ValueChanged += (ep, optionId) => { if (ReferenceEquals(_client, client)) OnValue(ep); };
        client.OnlineChanged += online => { if (ReferenceEquals(_client, client)) OnOnline(online); };
        client.Problem += problem => { if (problem != null) _logger.Warning("{0}", problem); };
        client.Start();
    }

    private void OnHome(EldenixHome home)
    {
        lock (_lock)
        {
            // Additions and removals are gathered and passed to UpdateSubControllers in one call
            // after the loop.
            var added = new List<ConfigurableDriverEntity>();
            var removed = new List<string>();
            var managed = new Dictionary<string, PlatformManagedDevice>();

            // The scenes child is made once and kept across every later home, sending through the
            // current client.
            if (_scenesChild == null)
            {
                // Created with the client current at that time; the assignment below keeps it
                // pointed at the latest client on every home.
                _scenesChild = new EldenixScenes(ScenesControllerId, _client, _actions, _dataDirectory, _childLogger);
                added.Add(new ConfigurableDriverEntity(ScenesControllerId, _scenesChild, null));
            }
            _scenesChild.Client = _client;
            // The scenes device is listed again on each home, because managed is built from
            // scratch each time.
            managed[ScenesControllerId] = new PlatformManagedDevice(
                "Eldenix Scenes", "Eldenix", "Scenes", null, DeviceUxCategory.Other,
                home.Scenes.Count + " scenes from the Eldenix app");

            var seen = new HashSet<string>();
            foreach (var ep in home.Endpoints)
            {
                // Endpoints of kind None get no child and are not listed.
                if (ep.Kind == EldenixKind.None) continue;

                var controllerId = ControllerIdFor(ep);
                // Distinct Eldenix ids can clean to the same controller id ("a.b" and "a/b" both
                // give "ep-a_b"); only the first endpoint is kept.
                if (!seen.Add(controllerId)) continue;

                // A device whose kind has changed — a plug that has become a dimmer, a
                // shade that brought a stop — is re-created, since its Crestron type is fixed.
                EldenixChild child;
                if (_children.TryGetValue(controllerId, out child) && !SameShape(child, ep))
                {
                    removed.Add(controllerId);
                    _children.Remove(controllerId);
                    child.Dispose();
                    child = null;
                }

                if (child == null)
                {
                    child = Create(controllerId, ep);
                    _children[controllerId] = child;
                    added.Add(new ConfigurableDriverEntity(controllerId, child, null));
                }
                else { child.Endpoint = ep; child.Actions = _actions; }

                // An empty room gives no description. Otherwise it reads, for example, "Room:
                // Kitchen".
                managed[controllerId] = new PlatformManagedDevice(
                    ep.Label, "Eldenix", ModelFor(ep), ep.Id, CategoryFor(ep.Kind),
                    string.IsNullOrEmpty(ep.Room) ? null : ("Room: " + ep.Room));
            }

            // The keys are copied first because entries are removed from _children inside the
            // loop.
            foreach (var existing in new List<string>(_children.Keys))
            {
                if (seen.Contains(existing)) continue;
                removed.Add(existing);
                _children[existing].Dispose();
                _children.Remove(existing);
            }

            // Sub-controllers are updated only when something changed, and an empty list is passed
            // as null.
            if (added.Count > 0 || removed.Count > 0)
            {
                UpdateSubControllers(added.Count > 0 ? added : null, removed.Count > 0 ? removed : null);
            }
            // Replaced as a whole, never merged, so a device gone from the home also drops out of
            // the list.
            ManagedDevices = managed;
            NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries(managed));

            var scenes = new Dictionary<string, SceneControllerScene>();
            foreach (var scene in home.Scenes)
            {
                // Keyed by scene id; if two scenes share an id, the later one wins.
                scenes[scene.Id] = new SceneControllerScene(scene.Name, false, false, false,
                    new List<SceneControllerSceneType> { SceneControllerSceneType.Unknown });
            }
            Scenes = scenes;
            NotifyPropertyChanged("sceneController:scenes", CreateValueForEntries(scenes));

            _scenesChild.SetScenes(home.Scenes);

            // Every child is refreshed and marked online, whether it was just created or reused.
            foreach (var child in _children.Values)
            {
                child.Refresh();
                child.SetOnline(true);
            }
            _scenesChild.SetOnline(true);

            _logger.Info("{0}", _children.Count + " devices, " + home.Scenes.Count + " scenes"
                + (added.Count > 0 ? ", " + added.Count + " added" : "")
                + (removed.Count > 0 ? ", " + removed.Count + " removed" : ""));
        }

        // Called after the lock is released.
        SetRefreshing(false);
    }

    private void OnValue(EldenixEndpoint ep)
    {
        EldenixChild child;
        // Only the lookup holds the lock; Refresh runs outside it. An endpoint with no child is
        // ignored.
        lock (_lock) { if (!_children.TryGetValue(ControllerIdFor(ep), out child)) return; }
        child.Refresh();
    }

    private void OnOnline(bool online)
    {
        // Notifies only on a real change.
        if (IsOnline != online)
        {
            IsOnline = online;
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(online));
        }

        lock (_lock)
        {
            // This return leaves the whole method, so coming online neither marks children online
            // nor clears IsRefreshing; the next home does both.
            if (online) return;
            foreach (var child in _children.Values) child.SetOnline(false);
            if (_scenesChild != null) _scenesChild.SetOnline(false);
        }

        SetRefreshing(false);
    }

    private void SetRefreshing(bool refreshing)
    {
        // An unchanged value sends no notification.
        if (IsRefreshing == refreshing) return;
        IsRefreshing = refreshing;
        NotifyPropertyChanged("platform:isRefreshing", new DriverEntityValue(refreshing));
    }

    private EldenixChild Create(string id, EldenixEndpoint ep)
    {
        // Light and any kind not named here get a plain switch.
        switch (ep.Kind)
        {
            case EldenixKind.Dimmer: return new EldenixDimmer(id, ep, _actions);
            case EldenixKind.Shade: return new EldenixShade(id, ep, _actions, _dataDirectory, _childLogger);
            case EldenixKind.Climate: return new EldenixClimate(id, ep, _actions, _dataDirectory, _childLogger);
            default: return new EldenixSwitch(id, ep, _actions);
        }
    }

    /// Whether the child built for an endpoint is still the right driver type.
    private static bool SameShape(EldenixChild child, EldenixEndpoint ep)
    {
        // A light must be exactly a switch and not a dimmer. A shade must also map to the same UI
        // file. Any other kind counts as changed, so its child is re-created on every home.
        switch (ep.Kind)
        {
            case EldenixKind.Dimmer: return child is EldenixDimmer;
            case EldenixKind.Light: return child is EldenixSwitch && !(child is EldenixDimmer);
            case EldenixKind.Climate: return child is EldenixClimate;
            case EldenixKind.Shade: return child is EldenixShade && EldenixShade.UiFileFor(child.Endpoint) == EldenixShade.UiFileFor(ep);
            default: return false;
        }
    }

    /// A Crestron controller id made from the Eldenix device id - letters, digits,
    /// underscore and hyphen.
    private static string ControllerIdFor(EldenixEndpoint ep)
    {
        // For example, id "a.b" gives "ep-a_b". char.IsLetterOrDigit also accepts letters outside
        // ASCII.
        var sb = new StringBuilder("ep-");
        foreach (var ch in ep.Id)
        {
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
        }
        return sb.ToString();
    }

    private static DeviceUxCategory CategoryFor(EldenixKind kind)
    {
        switch (kind)
        {
            // Dimmers and any other kind fall to Light.
            case EldenixKind.Shade: return DeviceUxCategory.Shade;
            case EldenixKind.Climate: return DeviceUxCategory.Hvac;
            default: return DeviceUxCategory.Light;
        }
    }

    private static string ModelFor(EldenixEndpoint ep)
    {
        switch (ep.Kind)
        {
            case EldenixKind.Dimmer: return "Dimmer";
            // A shade that reports a stop is shown as a shutter.
            case EldenixKind.Shade: return ep.HasStop ? "Shutter" : "Shade";
            case EldenixKind.Climate: return "Air conditioner";
            default: return "Light";
        }
    }
}

public sealed class EntryPoint : DriverAssemblyEntryPoint
{
    public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
    {
        // Resources are looked up from the EntryPoint type's assembly.
        var resources = DriverImplementationResources.FromCreationArgs(args, typeof(EntryPoint));
        var entity = new EldenixPlatform(args, resources);
        // The platform goes in with its own configuration controller, so the Applies reach
        // ApplyConfigurationItems.
        return new DispatchingDeviceController(
            new ConfigurableDriverEntity(entity.ControllerId, entity, entity.ConfigurationController), args, null);
    }
}

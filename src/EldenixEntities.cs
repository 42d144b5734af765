/*
 * Defines the entity types that a Crestron device driver shows for Eldenix devices: on/off lights,
 * dimmers, shades, climate units and a scene list, plus three record-like data types for the SDK.
 * Each device entity wraps an EldenixEndpoint and a shared EldenixActions object. Its commands
 * send the change through Actions and then call Refresh. Refresh reads the endpoint again and
 * compares each cached field with it, and NotifyPropertyChanged is raised only for values that
 * differ. Dimmers also run a timer-driven ramp while a raise or lower button is held. The scenes
 * entity has no endpoint: it plays scenes through EldenixClient and gets its list pushed in
 * through SetScenes.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Eldenix.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>
/// Device identity data for the platform; each value is set once in the constructor and has a
/// private setter.
/// </summary>
[EntityDataType(Id = "platform:ManagedDevice")]
public class PlatformManagedDevice
{
    public PlatformManagedDevice(string name, string manufacturer, string model, string serialNumber,
        DeviceUxCategory uxCategory, string briefDescription)
    {
        Name = name;
        Manufacturer = manufacturer;
        Model = model;
        SerialNumber = serialNumber;
        UxCategory = uxCategory;
        BriefDescription = briefDescription;
    }

    [EntityProperty] public string Name { get; private set; }
    [EntityProperty] public string Manufacturer { get; private set; }
    [EntityProperty] public string Model { get; private set; }
    [EntityProperty] public string SerialNumber { get; private set; }
    [EntityProperty] public DeviceUxCategory UxCategory { get; private set; }
    [EntityProperty] public string BriefDescription { get; private set; }
}

/// <summary>
/// Scene description data; the constructor stores every argument as it is, including the caller's
/// ApplicableSceneTypes collection.
/// </summary>
[EntityDataType(Id = "sceneController:Scene")]
public class SceneControllerScene
{
    public SceneControllerScene(string name, bool supportsIsActive, bool isActive, bool isToggle,
        ICollection<SceneControllerSceneType> applicableSceneTypes)
    {
        Name = name;
        SupportsIsActive = supportsIsActive;
        IsActive = isActive;
        IsToggle = isToggle;
        ApplicableSceneTypes = applicableSceneTypes;
    }

    [EntityProperty] public string Name { get; private set; }
    [EntityProperty] public bool SupportsIsActive { get; private set; }
    [EntityProperty] public bool IsActive { get; private set; }
    [EntityProperty] public bool IsToggle { get; private set; }
    [EntityProperty] public ICollection<SceneControllerSceneType> ApplicableSceneTypes { get; private set; }
}

/// <summary>
/// Result of a scene save: the scene id, an error code and a message text.
/// </summary>
[EntityDataType(Id = "sceneController:SceneSaveResult")]
public class SceneControllerSceneSaveResult
{
    public SceneControllerSceneSaveResult(string id, SceneControllerSaveError error, string errorMessage)
    {
        Id = id;
        Error = error;
        ErrorMessage = errorMessage;
    }

    [EntityProperty] public string Id { get; private set; }
    [EntityProperty] public SceneControllerSaveError Error { get; private set; }
    [EntityProperty] public string ErrorMessage { get; private set; }
}

/* The online indicator common to every device entity.  NotifyPropertyChanged
 * only sends when the value differs, so this is cheap to raise on each
 * refresh. */
public abstract class EldenixChild : ReflectedAttributeDriverEntity
{
    /// <summary>
    /// Shared command sender; subclasses call it first and then Refresh to publish the result.
    /// </summary>
    internal EldenixActions Actions;

    protected EldenixChild(string controllerId, EldenixEndpoint endpoint, EldenixActions actions) : base(controllerId)
    {
        Endpoint = endpoint;
        Actions = actions;
    }

    /// <summary>
    /// Refresh reads all its state from this endpoint, so after the endpoint is replaced, the next
    /// Refresh publishes whatever values differ.
    /// </summary>
    public EldenixEndpoint Endpoint { get; set; }

    [EntityProperty(Id = "onlineIndicator:isOnline")]
    public bool IsOnline { get; private set; }

    /// <summary>
    /// Returning early when the value is unchanged means repeated calls with the same state send
    /// nothing.
    /// </summary>
    public void SetOnline(bool online)
    {
        if (IsOnline == online) return;
        IsOnline = online;
        NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(online));
    }

    /// <summary>
    /// Generic change-publisher behind every Refresh: it compares with the default equality
    /// comparer, stores the new value and only then notifies, with wrap building the SDK value.
    /// Example: _isOn is true and value is true, so nothing is sent; if value is false, the field
    /// becomes false and "light:isOn" is raised with false.
    /// </summary>
    protected void Update<T>(ref T field, T value, string propertyId, Func<T, DriverEntityValue> wrap)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        NotifyPropertyChanged(propertyId, wrap(value));
    }

    /// <summary>
    /// Each subclass reads its endpoint again here and publishes only the fields that changed;
    /// commands call it straight after acting, so the entity reflects whatever the endpoint reports
    /// right away.
    /// </summary>
    public abstract void Refresh();
}

/* A plain on/off light. */
public class EldenixSwitch : EldenixChild
{
    /// <summary>
    /// Seeded from the endpoint in the constructor without a notification; after that it changes
    /// only through Refresh.
    /// </summary>
    private bool _isOn;

    public EldenixSwitch(string controllerId, EldenixEndpoint endpoint, EldenixActions actions)
        : base(controllerId, endpoint, actions)
    {
        _isOn = endpoint.IsOn;
    }

    [EntityProperty(Id = "light:isOn")]
    public bool LightIsOn { get { return _isOn; } }

    /// <summary>
    /// Reported as a fixed value; it does not depend on the endpoint.
    /// </summary>
    [EntityProperty(Id = "lightType:variant")]
    public LightTypeVariant LightTypeVariant { get { return LightTypeVariant.Load; } }

    /// <summary>
    /// Refresh publishes whatever Endpoint.IsOn reports after SetOn returns.
    /// </summary>
    [EntityCommand(Id = "light:on")]
    public void LightOn() { Actions.SetOn(Endpoint, true); Refresh(); }

    [EntityCommand(Id = "light:off")]
    public void LightOff() { Actions.SetOn(Endpoint, false); Refresh(); }

    public override void Refresh()
    {
        Update(ref _isOn, Endpoint.IsOn, "light:isOn", v => new DriverEntityValue(v));
    }
}

/// <summary>
/// Adds a 0..1 brightness level, with press-and-hold ramping, to the on/off light.
/// </summary>
public class EldenixDimmer : EldenixSwitch
{
    private const double Step = 0.1;      // 10 %

    private double _level;                // 0..1
    private Timer _ramp;                  // High/Low: ramp while held
    /// <summary>
    /// Stored so that the timer callback keeps stepping in the direction of the button that started
    /// it.
    /// </summary>
    private double _rampStep;
    private readonly object _rampLock = new object();   // one press, release or tick at a time

    public EldenixDimmer(string controllerId, EldenixEndpoint endpoint, EldenixActions actions)
        : base(controllerId, endpoint, actions)
    {
        // The endpoint level is converted to the relative 0..1 scale before it is cached.
        _level = EldenixActions.ToRelative(endpoint.Level);
    }

    [EntityProperty(Id = "lightDimmer:level", RelativeRangeProperty = "lightDimmer:levelRange")]
    public double LightDimmerLevel { get { return _level; } }

    [EntityProperty(Id = "lightDimmer:levelRange")]
    public DriverEntityValueRelativeRange LightDimmerLevelRange
    {
        // One step of the relative range equals one device level unit, 1 / MaxLevel.
        get { return new DriverEntityValueRelativeRange(1.0 / EldenixActions.MaxLevel); }
    }

    [EntityCommand(Id = "lightDimmer:setLevel")]
    public void LightDimmerSetLevel(
        [EntityParameter(RelativeRangeProperty = "lightDimmer:levelRange")] double level,
        [EntityParameter(OptionalFeature = true, OptionalParameter = true, DefaultValue = 0,
            Units = "Milliseconds")] long transitionTime)
    {
        /* transitionTime is accepted and ignored. */
        Actions.SetLevel(Endpoint, level);
        // The level then shown is the one the endpoint reports, and it can differ from the
        // requested level.
        Refresh();
    }

    [EntityCommand(Id = "lightDimmer:raise")]
    public void LightDimmerRaise(CommandFunction action) { Ramp(action, Step); }

    [EntityCommand(Id = "lightDimmer:lower")]
    public void LightDimmerLower(CommandFunction action) { Ramp(action, -Step); }

    /// <summary>
    /// Each press or release first stops any running ramp, so two ramps never run together. Low
    /// only stops. High applies one step now and starts the repeating timer. Any other value
    /// applies a single step and starts no timer.
    /// </summary>
    private void Ramp(CommandFunction action, double step)
    {
        lock (_rampLock)
        {
            StopRamp();
            if (action == CommandFunction.Low) return;   // release the button

            StepLevel(step);
            if (action == CommandFunction.High)
            {
                _rampStep = step;
                // The first step has already been applied, so a held button adds 10 % every 400 ms,
                // taking about 4 s from off to full. The callback runs on a thread-pool thread under
                // the same lock, and a tick of a timer that has since been stopped or replaced does
                // nothing.
                Timer ramp = null;
                ramp = _ramp = new Timer(_ => { lock (_rampLock) if (_ramp == ramp) StepLevel(_rampStep); }, null, 400, 400);
            }
        }
    }

    /// <summary>
    /// The new level is clamped to 0..1. Example: 0.95 + 0.1 gives 1.0; a later tick at 1.0 gives
    /// 1.0 again, which is within 0.001 of the current level, so the ramp stops and nothing is
    /// sent. Lowering from 0.05 gives 0, which is sent. Callers hold _rampLock.
    /// </summary>
    private void StepLevel(double step)
    {
        double next = Math.Max(0, Math.Min(1, _level + step));
        if (step > 0 && _level == 0) next = Step;    // off + up
        if (Math.Abs(next - _level) < 0.001) { StopRamp(); return; }   // at the limit

        Actions.SetLevel(Endpoint, next);
        Refresh();
    }

    /// <summary>
    /// The field is cleared before the timer is disposed, so a tick already queued sees that _ramp
    /// no longer matches its own timer and does nothing. The caller must hold _rampLock.
    /// </summary>
    private void StopRamp()
    {
        Timer t = _ramp;
        _ramp = null;
        if (t != null) t.Dispose();
    }

    /// <summary>
    /// The level is published as 0 while an endpoint that has an OnOff part is off, even if
    /// Endpoint.Level still holds its last value. Endpoints without OnOff always show their
    /// converted Level.
    /// </summary>
    public override void Refresh()
    {
        base.Refresh();
        Update(ref _level,
            Endpoint.IsOn || Endpoint.OnOff == null ? EldenixActions.ToRelative(Endpoint.Level) : 0.0,
            "lightDimmer:level", v => new DriverEntityValue(v));
    }

    /// <summary>
    /// Stopping under the lock means no tick can run StepLevel while the entity is being disposed.
    /// </summary>
    public override void Dispose() { lock (_rampLock) StopRamp(); base.Dispose(); }
}

/* A UI-hosted entity: a UI definition file plus the two built-in
 * extension commands. */
public abstract class EldenixExtension : EldenixChild
{
    /// <summary>
    /// Builds a UI-hosted entity from the endpoint, the UI file named by uiFile, and the SDK
    /// extension commands.
    /// </summary>
    protected EldenixExtension(string controllerId, EldenixEndpoint endpoint, EldenixActions actions,
        string driverDataDirectory, IComponentLogger logger, string uiFile)
        : base(controllerId, endpoint, actions)
    {
        /* Use whichever spelling of the folder exists. */
        string path = Path.Combine(driverDataDirectory, "uidefinitions", uiFile);
        // If the lower-case folder has no such file, the other spelling is used without checking
        // that it exists either.
        if (!File.Exists(path))
            path = Path.Combine(driverDataDirectory, "UiDefinitions", uiFile);
        var uiDefinition = new UiDefinitionProperty(path, logger);
        // The UI definition is loaded from the chosen path and published as the
        // extension:uiDefinition property.
        AddProperty(uiDefinition, "extension:uiDefinition", uiDefinition);

        /* The two built-in commands, implemented by the SDK itself. */
        AddCommand(this, "extension:doCommand",
            new ExtensionDoCommandExecutor(GetCommand, logger));
        AddCommand(this, "extension:setPropertyValue",
            new ExtensionSetPropertyValueExecutor(GetCommand, logger));
    }

    /// <summary>
    /// Null becomes "", so a missing value compares equal to the initial "" and sends no
    /// notification.
    /// </summary>
    protected void UpdateText(ref string field, string value, string propertyId)
    {
        Update(ref field, value ?? "", propertyId, v => new DriverEntityValue(v));
    }
}

/* A shutter or shade.  position 0 = closed, 100 = open. */
public class EldenixShade : EldenixExtension
{
    private long _position;
    private string _status = "";
    private string _icon = "icArrowUp";

    public EldenixShade(string controllerId, EldenixEndpoint endpoint, EldenixActions actions,
        string driverDataDirectory, IComponentLogger logger)
        : base(controllerId, endpoint, actions, driverDataDirectory, logger, UiFileFor(endpoint))
    {
        // Fills position, status and icon from the endpoint straight away, so the first values
        // read already match the device.
        Refresh();
    }

    /// <summary>
    /// Picks one of four layouts. Endpoints with HasStop get Shutter.xml, or ShutterNoPosition.xml
    /// when there is no Slider. Endpoints without HasStop get ShadeTilt.xml when ShadeTilt is set
    /// and Shade.xml otherwise.
    /// </summary>
    public static string UiFileFor(EldenixEndpoint ep)
    {
        if (ep.HasStop)
            return ep.Slider == null ? "ShutterNoPosition.xml" : "Shutter.xml";
        return ep.ShadeTilt == null ? "Shade.xml" : "ShadeTilt.xml";
    }

    [EntityProperty(Id = "shadeStatus"), EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string ShadeStatus { get { return _status; } }

    [EntityProperty(Id = "shadeIcon"), EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string ShadeIcon { get { return _icon; } }

    [EntityProperty(Id = "position", RangeMinimum = 0, RangeMaximum = 100, RangeStepSize = 1),
     EntityPropertyMetadata(ExtensionUiProperty = true, Programmable = true)]
    public long Position { get { return _position; } }

    [EntityCommand(Id = "setPosition"), EntityCommandMetadata(Programmable = true)]
    public void SetPosition(long value) { Actions.SetPosition(Endpoint, (int)value); Refresh(); }

    [EntityCommand(Id = "open"), EntityCommandMetadata(Programmable = true)]
    public void Open() { Actions.Shade(Endpoint, "up"); }

    [EntityCommand(Id = "close"), EntityCommandMetadata(Programmable = true)]
    public void Close() { Actions.Shade(Endpoint, "down"); }

    [EntityCommand(Id = "stop"), EntityCommandMetadata(Programmable = true)]
    public void Stop() { Actions.Shade(Endpoint, "stop"); }

    [EntityCommand(Id = "tiltUp")]
    public void TiltUp() { Actions.Tilt(Endpoint, "up"); }

    [EntityCommand(Id = "tiltDown")]
    public void TiltDown() { Actions.Tilt(Endpoint, "down"); }

    /// <summary>
    /// Maps Endpoint.Level to position, status and icon. Examples: null gives 0, "" and the up
    /// icon; 37.4 gives 37 and "37% open"; 0 gives "Closed" and the down icon; any level at or
    /// above MaxLevel gives 100 and "Open". Min(100, ...) keeps every result at 100 or below.
    /// </summary>
    public override void Refresh()
    {
        double? lvl = Endpoint.Level;
        long p = lvl == null ? 0L : (long)Math.Round(Math.Min(100, lvl.Value >= EldenixActions.MaxLevel ? 100 : lvl.Value));
        Update(ref _position, p, "position", v => new DriverEntityValue(v));
        UpdateText(ref _status, lvl == null ? "" : p <= 0 ? "Closed" : p >= 100 ? "Open"
            : p + "% open", "shadeStatus");
        UpdateText(ref _icon, lvl != null && p == 0 ? "icArrowDown" : "icArrowUp", "shadeIcon");
    }
}

public class EldenixClimate : EldenixExtension
{
    private bool _power;
    private string _mode = "";
    private string _fan = "";
    /// <summary>
    /// Kept as the shown setpoint until the endpoint reports one.
    /// </summary>
    private long _setpoint = 22;
    private string _setpointText = "";
    private string _roomTemperature = "";
    private string _status = "";
    private string _icon = "icClimateRegular";

    public EldenixClimate(string controllerId, EldenixEndpoint endpoint, EldenixActions actions,
        string driverDataDirectory, IComponentLogger logger)
        : base(controllerId, endpoint, actions, driverDataDirectory, logger, "Climate.xml")
    {
        Refresh();
    }

    [EntityProperty(Id = "power"), EntityPropertyMetadata(ExtensionUiProperty = true, Programmable = true)]
    public bool Power { get { return _power; } }

    [EntityCommand(Id = "setPower"), EntityCommandMetadata(Programmable = true)]
    public void SetPower(bool value) { Actions.AcPower(Endpoint, value); Refresh(); }

    [EntityCommand(Id = "togglePower")]
    public void TogglePower() { SetPower(!_power); }

    [EntityProperty(Id = "mode", AvailableValues = new[] { "cool", "heat", "fan", "auto" },
            AvailableValuesLabels = new[] { "Cool", "Heat", "Fan", "Auto" }),
     EntityPropertyMetadata(ExtensionUiProperty = true, Programmable = true)]
    public string Mode { get { return _mode; } }

    [EntityCommand(Id = "setMode"), EntityCommandMetadata(Programmable = true)]
    public void SetMode(string value) { Actions.AcMode(Endpoint, value); Refresh(); }

    [EntityProperty(Id = "fan", AvailableValues = new[] { "l", "m", "h", "a" },
            AvailableValuesLabels = new[] { "Low", "Medium", "High", "Auto" }),
     EntityPropertyMetadata(ExtensionUiProperty = true, Programmable = true)]
    public string Fan { get { return _fan; } }

    [EntityCommand(Id = "setFan"), EntityCommandMetadata(Programmable = true)]
    public void SetFan(string value) { Actions.AcFan(Endpoint, value); Refresh(); }

    [EntityProperty(Id = "setpoint", RangeMinimum = 16, RangeMaximum = 30, RangeStepSize = 1),
     EntityPropertyMetadata(ExtensionUiProperty = true, Programmable = true)]
    public long Setpoint { get { return _setpoint; } }

    [EntityCommand(Id = "setSetpoint"), EntityCommandMetadata(Programmable = true)]
    public void SetSetpoint(long value) { Actions.AcSetpoint(Endpoint, (int)value); Refresh(); }

    /// <summary>
    /// Steps from the cached setpoint with no clamp of its own; at 30, Warmer sends 31 to
    /// AcSetpoint.
    /// </summary>
    [EntityCommand(Id = "warmer")]
    public void Warmer() { SetSetpoint(_setpoint + 1); }

    [EntityCommand(Id = "cooler")]
    public void Cooler() { SetSetpoint(_setpoint - 1); }

    [EntityProperty(Id = "setpointText"), EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string SetpointText { get { return _setpointText; } }

    [EntityProperty(Id = "roomTemperature"), EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string RoomTemperature { get { return _roomTemperature; } }

    [EntityProperty(Id = "climateStatus"), EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string ClimateStatus { get { return _status; } }

    [EntityProperty(Id = "climateIcon"), EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string ClimateIcon { get { return _icon; } }

    /// <summary>
    /// Order matters: power, mode and setpoint are updated first because the status and icon lines
    /// below read those cached values.
    /// </summary>
    public override void Refresh()
    {
        EldenixEndpoint ep = Endpoint;
        Update(ref _power, ep.IsOn, "power", v => new DriverEntityValue(v));

        UpdateText(ref _mode, EldenixActions.AcModeOf(ep), "mode");
        UpdateText(ref _fan, EldenixActions.AcFanOf(ep), "fan");

        int? sp = EldenixActions.AcSetpointOf(ep);
        // A null setpoint keeps the last known value, while the text below shows "-".
        if (sp != null) Update(ref _setpoint, sp.Value, "setpoint", v => new DriverEntityValue(v));
        UpdateText(ref _setpointText, sp == null ? "-" : sp.Value + " °C", "setpointText");

        double? rt = EldenixActions.AcRoomTemperatureOf(ep);
        UpdateText(ref _roomTemperature, rt == null ? "-" : EldenixHome.Format(rt.Value) + " °C",
            "roomTemperature");
        // Examples: power on, mode "cool" and setpoint 24 give "Cool 24°"; an empty mode gives "On
        // 24°"; power off gives "Off" whatever the mode.
        UpdateText(ref _status, !_power ? "Off" : Capitalize(_mode) + (sp == null ? "" : " " + sp.Value + "°"),
            "climateStatus");
        UpdateText(ref _icon, _power && _mode == "cool" ? "icCoolingRegular" : "icClimateRegular", "climateIcon");
    }

    private static string Capitalize(string s)
    {
        // Upper-cases only the first character; null or empty input gives "On" for the status
        // text.
        return string.IsNullOrEmpty(s) ? "On" : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}

/*
 * Scenes: an extension whose UI runs 'runScene' through extension:doCommand
 * and renders the list from 'sceneList'.
 */
public class EldenixSceneItem : ExtensionObject
{
    public EldenixSceneItem(string sceneId, string name)
    {
        SceneId = sceneId;
        Name = name;
    }

    [EntityProperty(Id = "sceneId")] public string SceneId { get; private set; }
    [EntityProperty(Id = "name")] public string Name { get; private set; }
}

/// <summary>
/// Has no device endpoint (null is passed to the base), so online state and Refresh do nothing
/// useful here; state arrives through SetScenes and RunScene.
/// </summary>
public class EldenixScenes : EldenixExtension
{
    internal EldenixClient Client;
    /// <summary>
    /// Starts empty so the UI gets an empty list until SetScenes is called.
    /// </summary>
    private EldenixSceneItem[] _scenes = new EldenixSceneItem[0];
    private string _status = "";

    public EldenixScenes(string controllerId, EldenixClient client, EldenixActions actions,
        string driverDataDirectory, IComponentLogger logger)
        : base(controllerId, null, actions, driverDataDirectory, logger, "Scenes.xml")
    {
        Client = client;
    }

    [EntityProperty(Id = "sceneList"), EntityPropertyMetadata(ExtensionUiProperty = true)]
    public EldenixSceneItem[] SceneList { get { return _scenes; } }

    [EntityProperty(Id = "scenesStatus"), EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string ScenesStatus { get { return _status; } }

    [EntityCommand(Id = "runScene")]
    public void RunScene(string sceneId)
    {
        // Null or empty ids are ignored before anything is sent.
        if (string.IsNullOrEmpty(sceneId)) return;
        Client.PlayScene(sceneId);
        // The status becomes the name of the matching scene; if two scenes share the id, the last
        // one wins. An unknown id is still played, but the status is left unchanged.
        foreach (var s in _scenes)
            if (s.SceneId == sceneId) UpdateText(ref _status, s.Name, "scenesStatus");
    }

    /// <summary>
    /// Builds a new array and swaps it in whole, then republishes the full list; an empty input
    /// gives an empty list.
    /// </summary>
    public void SetScenes(IList<EldenixScene> scenes)
    {
        var items = new EldenixSceneItem[scenes.Count];
        for (int i = 0; i < scenes.Count; i++)
            items[i] = new EldenixSceneItem(scenes[i].Id, scenes[i].Name);
        _scenes = items;
        NotifyPropertyChanged("sceneList", CreateValueForObjects(items));
    }

    /// <summary>
    /// There is nothing to read again, since scene data is only pushed in through SetScenes.
    /// </summary>
    public override void Refresh() { }
}

/*
 * Holds the model of one home as built from an app_set_home message: endpoints with their options,
 * and scenes. FromAppSetHome first maps endpoint ids to room names from the home tree. It then
 * builds each endpoint, fills in missing device and endpoint ids from the Id, attaches the options
 * and classifies the endpoint; endpoints that no room lists get kind None. The client keeps the
 * built home, finds endpoints with Find and updates option values in place. The endpoint
 * properties read the options on every call, so they reflect those later updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Eldenix.Core
{
    /// <summary>One controllable thing of the home.</summary>
    public sealed class EldenixEndpoint
    {
        public string Id;           // "<gw_device_id>__<endpoint_id>", e.g. 18e176ae__endpoint_1
        public string DeviceId;     // gateway device id (18e176ae ...)
        public string EndpointId;   // endpoint_x
        public string Name;         // display name
        public string Room;         // the name of the home tree node, "" if none
        public string Category;     // category field
        public bool InRoom;         // referenced by home->rooms->categorys->endpoints
        /// <summary>
        /// Set by Classify, and forced to None by FromAppSetHome for endpoints outside every room.
        /// </summary>
        public EldenixKind Kind;

        /// <summary>
        /// Kept in message order; each lookup returns the first match, so with duplicates the first
        /// one wins.
        /// </summary>
        public readonly List<EldenixOption> Options = new List<EldenixOption>();

        /// <summary>
        /// Checks in priority order: an air_conditioner option makes Climate even with switch or
        /// slider options present; a shade or shutter beats a slider, and a slider beats a plain
        /// switch.
        /// </summary>
        internal void Classify()
        {
            if (OptionOfType("air_conditioner") != null) { Kind = EldenixKind.Climate; return; }
            if (ShadeOpenClose != null || ShutterUpDown != null) { Kind = EldenixKind.Shade; return; }
            if (Slider != null) { Kind = EldenixKind.Dimmer; return; }
            if (OnOff != null) { Kind = EldenixKind.Light; return; }
            Kind = EldenixKind.None;
        }

        /// <summary>
        /// Linear search by id; null if absent.
        /// </summary>
        public EldenixOption Option(string optionId)
        {
            foreach (var o in Options) if (o.Id == optionId) return o;
            return null;
        }

        EldenixOption OptionOfType(string type)
        {
            foreach (var o in Options) if (o.Type == type) return o;
            return null;
        }

        // The scene slider must never drive the room's lights.

        public EldenixOption OnOff
        {
            get
            {
                // never the scene slider
                foreach (var o in Options)
                    if (o.Type == "on_off" && o.Id != "scene_slider") return o;
                return null;
            }
        }

        public EldenixOption Slider
        {
            get
            {
                foreach (var o in Options)
                    if (o.Type == "slider" && o.Id != "scene_slider" && o.Display != "none") return o;
                return null;
            }
        }

        public EldenixOption ShadeOpenClose { get { return OptionOfType("eldenix_shade_open_close"); } }
        public EldenixOption ShadeTilt      { get { return OptionOfType("eldenix_shade_up_down"); } }
        /// <summary>The moving parameter of a shutter: the option "UpDown", else the first option of shutter type.</summary>
        public EldenixOption ShutterUpDown  { get { return Option("UpDown") ?? OptionOfType("eldenix_shutter"); } }

        /// <summary>Shutters can be stopped; there is no STOP on shades.</summary>
        public bool HasStop { get { return ShadeOpenClose == null && ShutterUpDown != null; } }

        public bool IsOn
        {
            get
            {
                // A climate endpoint uses its "onoff" option only, even when that option is
                // missing.
                if (Kind == EldenixKind.Climate) return Json.IsTrue(ValueOf("onoff"));
                var o = OnOff;
                if (o != null && o.Value != null) return Json.IsTrue(o.Value);
                // Without a switch value, the level decides: a dimmer at 30 counts as on, and at 0
                // or with no level as off.
                var s = Level;
                return s.HasValue && s.Value > 0;
            }
        }

        public double? Level
        {
            get
            {
                var s = Slider;
                // Null when there is no visible slider; otherwise whatever Json.Num makes of the
                // value.
                return s == null ? null : Json.Num(s.Value);
            }
        }

        public object ValueOf(string optionId)
        {
            var o = Option(optionId);
            return o == null ? null : o.Value;
        }

        /// <summary>
        /// Room "Kitchen" and Name "Spot" give "Kitchen - Spot"; an empty Room gives just "Spot".
        /// </summary>
        public string Label
        {
            get
            {
                if (string.IsNullOrEmpty(Room)) return Name;
                if (string.IsNullOrEmpty(Name)) return Room;
                return Room + " - " + Name;
            }
        }
    }

    public sealed class EldenixOption
    {
        public string Id;       // OnOff, Slider, UpDown, StopUpDown ...
        public string Type;     // on_off, slider, eldenix_shutter, ...
        public string Display;  // "none" hides a slider
        public object Value;    // bool, double or string as the gateways typed it - IsTrue/Num convert
    }

    public sealed class EldenixScene
    {
        public string Id;
        public string Name;
    }

    public sealed class EldenixHome
    {
        /// <summary>
        /// Kept in message order; Find returns the first endpoint with a matching Id.
        /// </summary>
        public readonly List<EldenixEndpoint> Endpoints = new List<EldenixEndpoint>();
        public readonly List<EldenixScene> Scenes = new List<EldenixScene>();

        public EldenixEndpoint Find(string endpointId)
        {
            foreach (var e in Endpoints) if (e.Id == endpointId) return e;
            return null;
        }

        public static EldenixHome FromAppSetHome(Dictionary<string, object> msg)
        {
            var home = new EldenixHome();

            // Rooms hold only IDs; the first room that lists an id gives the endpoint its room.
            var room = new Dictionary<string, string>();
            // Walks home, rooms, categorys and endpoints, skipping any level that is not an array.
            var tree = Json.Arr(msg, "home");
            if (tree != null)
                foreach (var node in tree)
                {
                    var rooms = Json.Arr(node as Dictionary<string, object>, "rooms");
                    if (rooms == null) continue;
                    foreach (var r in rooms)
                    {
                        var item = r as Dictionary<string, object>;
                        // An empty room name is stored as well, but it leaves the endpoint's own
                        // room field in place later.
                        string name = (Json.Str(item, "name") ?? "").Trim();
                        var cats = Json.Arr(item, "categorys");
                        if (cats == null) continue;
                        foreach (var c in cats)
                        {
                            var ids = Json.Arr(c as Dictionary<string, object>, "endpoints");
                            if (ids == null) continue;
                            foreach (var id in ids)
                            {
                                string eid = Json.Str(id as Dictionary<string, object>, "id");
                                if (eid != null && !room.ContainsKey(eid)) room[eid] = name;
                            }
                        }
                    }
                }

            var endpoints = Json.Arr(msg, "endpoints");
            if (endpoints != null)
                foreach (var raw in endpoints)
                {
                    var item = raw as Dictionary<string, object>;
                    if (item == null) continue;
                    var e = new EldenixEndpoint
                    {
                        Id = Json.Str(item, "id"),
                        DeviceId = Json.Str(item, "device_id"),
                        EndpointId = Json.Str(item, "endpoint_id"),
                        Name = (Json.Str(item, "name") ?? "").Trim(),
                        Room = (Json.Str(item, "room") ?? "").Trim(),
                        Category = Json.Str(item, "category"),
                    };
                    // Endpoints without an id are dropped, since neither Find nor set_endpoint
                    // could reach them.
                    if (string.IsNullOrEmpty(e.Id)) continue;
                    // sep > 0 requires text before the "__"; for "18e176ae__endpoint_1" the two
                    // fields become "18e176ae" and "endpoint_1" when the message left them empty.
                    int sep = e.Id.IndexOf("__", StringComparison.Ordinal);
                    if (string.IsNullOrEmpty(e.DeviceId) && sep > 0) e.DeviceId = e.Id.Substring(0, sep);
                    if (string.IsNullOrEmpty(e.EndpointId) && sep > 0) e.EndpointId = e.Id.Substring(sep + 2);

                    var options = Json.Arr(item, "options");
                    if (options != null)
                        foreach (var rawOption in options)
                        {
                            var o = rawOption as Dictionary<string, object>;
                            if (o == null) continue;
                            // A missing value key leaves Value null.
                            object val; o.TryGetValue("value", out val);
                            e.Options.Add(new EldenixOption
                            {
                                Id = Json.Str(o, "option_id"),
                                Type = Json.Str(o, "type"),
                                Display = Json.Str(o, "display"),
                                Value = val
                            });
                        }

                    string roomName;
                    e.InRoom = room.TryGetValue(e.Id, out roomName);
                    // The tree's room name replaces the endpoint's own room field only when it is
                    // not empty.
                    if (e.InRoom && roomName.Length > 0) e.Room = roomName;
                    e.Classify();
                    // Endpoints that no room references control nothing in the home visible to the user.
                    if (!e.InRoom) { e.Kind = EldenixKind.None; }
                    // Endpoints of kind None stay in the list, so set_endpoint updates still find
                    // them.
                    home.Endpoints.Add(e);
                }

            var scenes = Json.Arr(msg, "scenes");
            if (scenes != null)
                foreach (var raw in scenes)
                {
                    var item = raw as Dictionary<string, object>;
                    if (item == null) continue;
                    // Accepts either "id" or "scene_id" as the key.
                    string id = Json.Str(item, "id") ?? Json.Str(item, "scene_id");
                    if (string.IsNullOrEmpty(id)) continue;
                    string name = (Json.Str(item, "name") ?? "").Trim();
                    // A scene without a name, for example id "12", is shown as "Scene 12".
                    home.Scenes.Add(new EldenixScene { Id = id, Name = name.Length > 0 ? name : "Scene " + id });
                }

            return home;
        }

        public static string Format(double v)
        {
            // Invariant culture with at most two decimals and no trailing zeros: 12.5 gives
            // "12.5", 3.14159 gives "3.14", 40.0 gives "40".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}

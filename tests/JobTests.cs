using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Eldenix.Core;
using Xunit;

/// <summary>One test a job of ../shared/jobs.md, through EntryPoint against the hub stand-in.</summary>
public class JobTests
{
    const string Ac = Harness.Climate;

    [Fact]
    public async Task Job01_LoadPublishesTheRootWithItsConfigurationAndLogs()
    {
        await using (var h = await Harness.StartAsync())
        {
            Assert.Equal(4, h.Driver.GetConfigurationController("$root").Items.Count);
            Assert.True(h.Saw("Info OTHR - Eldenix: Connecting to ws://127.0.0.1:" + h.Port + "/wsapi?type=app_cloud&..."));
        }
    }

    [Fact]
    public async Task Job03_DiscoverPublishesSupportedEndpointsInRooms()
    {
        string Ep(string id) { return ",{\"id\":\"" + id + "\",\"options\":[{\"option_id\":\"OnOff\",\"type\":\"on_off\"}]}"; }
        string InRoom(string id) { return ",{\"id\":\"" + id + "\"}"; }
        await using (var h = await Harness.StartAsync(Harness.Home(Ep("hall:1") + Ep("d.x") + Ep("d/x"), InRoom("hall:1") + InRoom("d.x") + InRoom("d/x"))))
        {
            Assert.Equal(new[] { Harness.Scenes, Harness.Light, Harness.Dimmer, Harness.Shutter, Harness.Shade, Ac, "ep-hall_1", "ep-d_x" },
                h.Events.Where(e => e.StartsWith("added ")).Select(e => e.Substring(6)));
            var managed = h.Get("$root", "platform:managedDevices");
            Assert.Contains("ep-d_x: {Name: Hall, Manufacturer: Eldenix, Model: Light, SerialNumber: d.x, UxCategory: Light", managed);
            Assert.Contains(Ac + ": {Name: Hall, Manufacturer: Eldenix, Model: Air conditioner, SerialNumber: d1__ac, UxCategory: Hvac", managed);
            Assert.Contains("2: {Name: Scene 2,", h.Get("$root", "sceneController:scenes"));
            Assert.Equal("true", h.Get(Harness.Shade, "onlineIndicator:isOnline"));
        }
    }

    [Fact]
    public async Task Job04_RefreshSwapsRemovesAndAddsDevices()
    {
        await using (var h = await Harness.StartAsync())
        {
            h.Forget();
            File.WriteAllText(h.HomeFile, Harness.Home().Replace("\"value\":false}]}", "\"value\":false},{\"option_id\":\"S\",\"type\":\"slider\",\"value\":9}]}")
                .Replace("d1__shade", "d1__new"));
            h.Run("$root", "platform:refreshDevices");
            await h.Until(() => h.Saw("$root platform:isRefreshing = false"));
            Assert.Equal(new[] { "$root platform:isRefreshing = true", "removed " + Harness.Light, "removed " + Harness.Shade,
                "added " + Harness.Light, "added ep-d1__new" }, h.Events.Where(e => e.Contains("Refreshing") || e.Contains("ed ep-")).Take(5));
            Assert.Equal("0", h.Get(Harness.Light, "lightDimmer:level"));
        }
    }

    [Fact]
    public async Task Job05_AChangeAtTheDeviceReachesItsProperties()
    {
        await using (var h = await Harness.StartAsync())
        {
            await h.Hub.SetAsync("d1__light", "OnOff", JsonValue.Create(true));
            await h.Until(() => h.Saw(Harness.Light + " light:isOn = true"));
        }
    }

    [Fact]
    public async Task Job06_ConnectionLossTakesAllOfflineUntilTheHubIsBack()
    {
        await using (var h = await Harness.StartAsync())
        {
            var all = new[] { "$root", Harness.Light, Harness.Dimmer, Harness.Shutter, Harness.Shade, Ac, Harness.Scenes };
            await h.Hub.StopAsync();
            await h.Until(() => all.All(c => h.Get(c, "onlineIndicator:isOnline") == "false") && h.Saw("Warning OTHR - Eldenix: Cannot reach"));
            await h.StartHubAsync();
            await h.Until(() => all.All(c => h.Get(c, "onlineIndicator:isOnline") == "true"), 30);
        }
    }

    [Fact]
    public async Task Job07_LightOnAndOff()
    {
        await using (var h = await Harness.StartAsync())
        {
            h.Run(Harness.Light, "light:on");
            Assert.Equal("true", h.Get(Harness.Light, "light:isOn"));
            await h.Until(() => h.HubSaw("set_endpoint d1__light OnOff=true"));
            h.Run(Harness.Light, "light:off");
            // The hub echoes each value, so the light settles on the last one.
            await h.Until(() => h.HubSaw("set_endpoint d1__light OnOff=false") && h.Get(Harness.Light, "light:isOn") == "false");
        }
    }

    [Fact]
    public async Task Job08_DimmerSetsLevelAndRampsToTheTopWhileHeld()
    {
        await using (var h = await Harness.StartAsync())
        {
            h.Run(Harness.Dimmer, "lightDimmer:setLevel", 0.5);
            Assert.Equal("0.5050505050505051", h.Get(Harness.Dimmer, "lightDimmer:level"));
            h.Run(Harness.Dimmer, "lightDimmer:raise", "High");
            // The hub echoes each step, so the level settles on the last one.
            await h.Until(() => h.HubSaw("set_endpoint d1__dimmer Slider=99") && h.Get(Harness.Dimmer, "lightDimmer:level") == "1");
            Assert.True(h.HubSaw("Slider=50") && h.HubSaw("Slider=60"));
            h.Run(Harness.Dimmer, "lightDimmer:raise", "Low");
        }
    }

    [Fact]
    public async Task Job09_ShutterAndShadeCommandsReachTheHub()
    {
        await using (var h = await Harness.StartAsync())
        {
            foreach (var c in new[] { "open", "close", "stop" }) h.Run(Harness.Shutter, c);
            h.Run(Harness.Shutter, "extension:setPropertyValue", "position", 80);
            Assert.Equal("80% open", h.Get(Harness.Shutter, "shadeStatus"));
            await h.Until(() => h.HubSaw("Slider=80"));
            h.Run(Harness.Shutter, "extension:doCommand", "setPosition", 0);
            await h.Until(() => h.Get(Harness.Shutter, "shadeIcon") == "icArrowDown");
            foreach (var c in new[] { "open", "stop", "tiltUp", "tiltDown" }) h.Run(Harness.Shade, c);
            var expected = new[] { "UpDown=1 \"startLevel\"", "UpDown=0 \"startLevel\"", "UpDown=0 \"stopLevel\"", "Slider=80", "Slider=0",
                "OpenClose=\"up\" \"startLevel\"", "Tilt=\"up\" \"startLevel\"", "Tilt=\"down\" \"startLevel\"" };
            await h.Until(() => h.HubLines.Count(l => l.StartsWith("set_endpoint")) == expected.Length);
            // The client sends fire and forget, so the order at the hub is not fixed.
            Assert.Equal(expected.OrderBy(l => l), h.HubLines.Where(l => l.StartsWith("set_endpoint")).Select(l => l.Split(' ', 3)[2]).OrderBy(l => l));
        }
    }

    [Fact]
    public async Task Job10_ClimateCommandsAndStatus()
    {
        await using (var h = await Harness.StartAsync())
        {
            h.Run(Ac, "setPower", true);
            Assert.Equal("Cool 22°", h.Get(Ac, "climateStatus"));
            Assert.Equal("icCoolingRegular", h.Get(Ac, "climateIcon"));
            h.Run(Ac, "setMode", "heat");
            h.Run(Ac, "setFan", "h");
            h.Run(Ac, "setSetpoint", 24);
            await h.Until(() => h.Saw(Ac + " setpoint = 23") && h.Get(Ac, "setpoint") == "24");
            h.Run(Ac, "warmer");
            h.Run(Ac, "cooler");
            await h.Until(() => h.HubSaw("st=-1") && h.Get(Ac, "climateStatus") == "Heat 24°");
            h.Run(Ac, "togglePower");
            Assert.Equal("Off", h.Get(Ac, "climateStatus"));
            await h.Until(() => h.HubSaw("onoff=false"));
            // The client sends fire and forget, so the order at the hub is not fixed.
            Assert.Equal(new[] { "fspeed=h", "mode=heat", "onoff=false", "onoff=true", "st=+1", "st=+1", "st=+1", "st=-1" }.OrderBy(l => l),
                h.HubLines.Where(l => l.StartsWith("set_endpoint")).Select(l => l.Split(' ')[2]).OrderBy(l => l));
        }
    }

    [Fact]
    public async Task Job11_ScenesDeviceRunsAScene()
    {
        await using (var h = await Harness.StartAsync())
        {
            h.Run(Harness.Scenes, "extension:doCommand", "runScene", "1");
            Assert.Equal("Evening", h.Get(Harness.Scenes, "scenesStatus"));
            await h.Until(() => h.HubSaw("play_scene 1 Evening"));
        }
    }

    [Fact]
    public async Task Job12_PlatformRecallsScenesAndRefusesToSave()
    {
        await using (var h = await Harness.StartAsync())
        {
            h.Run("$root", "sceneController:recallScene", "2");
            Assert.Equal("{Id: 2, Error: Denied, ErrorMessage: Eldenix scenes are made in the Eldenix app}",
                h.Run("$root", "sceneController:saveScene", "2"));
            await h.Until(() => h.HubSaw("play_scene 2"));
        }
    }

    [Fact]
    public async Task Job13_CloudLoginIsRefusedAndReconnectDropsTheSocket()
    {
        await using (var h = await Harness.StartAsync())
        {
            var problems = new List<string>();
            foreach (var user in new[] { "me", "me@home" })
                using (var cloud = new EldenixClient(new EldenixSettings { LoginUrl = "http://127.0.0.1:" + h.Port + "/login", User = user }, null))
                {
                    cloud.Problem += p => { lock (problems) problems.Add(p); };
                    cloud.Start();
                    await h.Until(() => problems.Count == (user == "me" ? 1 : 2));
                }
            Assert.Equal(new[] { "The Eldenix user must look like name@CloudID", "The Eldenix licence of this home has expired" }, problems);
            Assert.Equal(new[] { "Login of me@home: refused, the licence has expired" }, h.HubLines.Where(l => l.StartsWith("Login")));

            h.Forget();
            using (var direct = new EldenixClient(EldenixSettings.Direct("127.0.0.1", h.Port, "u1", "l1"), null))
            {
                direct.Start();
                await h.Until(() => direct.Online);
                direct.Reconnect();
                await h.Until(() => h.HubLines.Count(l => l == "Driver connected") == 2, 20);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Eldenix.Core;
using Xunit;

/// <summary>The rules the jobs rest on; what is sent is read from the client's log, offline.</summary>
public class RuleTests
{
    readonly List<string> _sent = new List<string>();
    readonly EldenixActions _actions;
    static readonly IComponentLogger Logger = DriverImplementationResources.FromCreationArgs(
        new DriverControllerCreationArgs { Log = _ => { } }, typeof(EntryPoint)).Logger.GetComponentLogger("", "");

    public RuleTests()
    {
        _actions = new EldenixActions(new EldenixClient(new EldenixSettings(), l =>
        { if (l.StartsWith("Send ")) lock (_sent) _sent.Add(l.Substring(l.IndexOf(": ") + 2)); }));
    }

    static EldenixEndpoint Ep(params string[] idTypeValue)
    {
        var ep = new EldenixEndpoint { Id = "d__e" };
        for (int i = 0; i < idTypeValue.Length; i += 3)
            ep.Options.Add(new EldenixOption { Id = idTypeValue[i], Type = idTypeValue[i + 1], Value = idTypeValue[i + 2] });
        return ep;
    }

    static EldenixEndpoint Dimmer(string on, string level) { return Ep("OnOff", "on_off", on, "Slider", "slider", level); }

    [Fact]
    public void SetpointStepsStayWithin16To30AndAtMost14()
    {
        var ep = Ep("st", "", "22");
        _actions.AcSetpoint(ep, 40);
        Assert.Equal(Enumerable.Repeat("st=+1", 8), _sent);
        Assert.Equal("30", ep.Option("st").Value);
        _sent.Clear();
        _actions.AcSetpoint(Ep("st", "", "0"), 16);
        Assert.Equal(14, _sent.Count);
        _sent.Clear();
        _actions.AcSetpoint(Ep("st", "", "warm"), 10);
        Assert.Equal(new[] { "st=-1", "st=-1", "st=-1", "st=-1", "st=-1", "st=-1" }, _sent);
    }

    [Fact]
    public void LevelIsScaledTo99AndASmallLevelStaysOn()
    {
        var ep = Dimmer("true", "50");
        foreach (var level in new[] { 0.25, 0.004, 2, 0 }) _actions.SetLevel(ep, level);
        Assert.Equal("false", ep.OnOff.Value);
        _actions.SetLevel(Ep("OnOff", "on_off", "false"), 0.5);
        Assert.Equal(new[] { "Slider=25", "Slider=1", "Slider=99", "Slider=0", "OnOff=true" }, _sent);
    }

    [Fact]
    public void ShadeShutterAndTiltCommandsFollowTheKind()
    {
        var shade = Ep("OpenClose", "eldenix_shade_open_close", null, "Tilt", "eldenix_shade_up_down", null);
        var shutter = Ep("UpDown", "eldenix_shutter", null, "Slider", "slider", "0");
        foreach (var d in new[] { "up", "down", "stop" }) { _actions.Shade(shade, d); _actions.Shade(shutter, d); }
        _actions.Tilt(shade, "down");
        _actions.Tilt(shutter, "up");
        _actions.SetPosition(shutter, 150);
        _actions.SetPosition(shutter, -5);
        _actions.SetPosition(shade, 50);
        Assert.Equal(new[] { "OpenClose=\"up\" \"startLevel\"", "UpDown=1 \"startLevel\"", "OpenClose=\"down\" \"startLevel\"",
            "UpDown=0 \"startLevel\"", "UpDown=0 \"stopLevel\"", "Tilt=\"down\" \"startLevel\"", "Slider=99", "Slider=0" }, _sent);
    }

    [Theory]
    [InlineData(null, 0, "", "icArrowUp")]
    [InlineData("0", 0, "Closed", "icArrowDown")]
    [InlineData("42.4", 42, "42% open", "icArrowUp")]
    [InlineData("99.2", 100, "Open", "icArrowUp")]
    public void ShadeRefreshGivesPositionStatusAndIcon(string level, long position, string status, string icon)
    {
        var shade = new EldenixShade("s", Ep("UpDown", "eldenix_shutter", null, "Slider", "slider", level), _actions, ".", Logger);
        Assert.Equal((position, status, icon), (shade.Position, shade.ShadeStatus, shade.ShadeIcon));
    }

    [Theory]
    [InlineData("true", "Cool", "22", "Cool 22°", "icCoolingRegular", "22 °C")]
    [InlineData("true", "", null, "On", "icClimateRegular", "-")]
    [InlineData("false", "cool", "22", "Off", "icClimateRegular", "22 °C")]
    public void ClimateRefreshGivesStatusAndIcon(string on, string mode, string setpoint, string status, string icon, string text)
    {
        var ep = Ep("onoff", "", on, "mode", "", mode, "st", "", setpoint);
        ep.Kind = EldenixKind.Climate;
        var ac = new EldenixClimate("c", ep, _actions, ".", Logger);
        Assert.Equal((status, icon, text), (ac.ClimateStatus, ac.ClimateIcon, ac.SetpointText));
    }

    [Fact]
    public void ADimmerThatIsOffReadsZero()
    {
        var dimmer = new EldenixDimmer("d", Dimmer("false", "50"), _actions);
        dimmer.Refresh();
        Assert.Equal(0, dimmer.LightDimmerLevel);
        dimmer.Endpoint = Ep("Slider", "slider", "99");
        dimmer.Refresh();
        Assert.Equal(1, dimmer.LightDimmerLevel);
    }

    [Fact]
    public async Task ARampStopsAtTheLimitAndOnRelease()
    {
        using (var up = new EldenixDimmer("u", Dimmer("true", "95"), _actions))
        using (var down = new EldenixDimmer("d", Dimmer("true", "95"), _actions))
        {
            up.LightDimmerRaise(CommandFunction.High);
            down.LightDimmerLower(CommandFunction.High);
            down.LightDimmerLower(CommandFunction.Low);
            await Task.Delay(1000);
            Assert.Equal(new[] { "Slider=99", "Slider=85" }, _sent);
        }
    }
}

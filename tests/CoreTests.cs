using System;
using System.Collections.Generic;
using Eldenix.Core;
using Xunit;

public class JsonTests
{
    [Fact]
    public void ParsesObjectsArraysNumbersAndLiterals()
    {
        var o = Json.ParseObject("{\"a\":[1,\"x\",true,null,{\"b\":2.5}],\"s\":\"t\"}");
        var a = Json.Arr(o, "a");
        Assert.Equal(new object[] { 1.0, "x", true, null }, a.GetRange(0, 4));
        Assert.Equal(2.5, ((Dictionary<string, object>)a[4])["b"]);
        Assert.Null(Json.Arr(o, "s"));
        Assert.Null(Json.Arr(null, "a"));
        Assert.ThrowsAny<Exception>(() => Json.ParseObject("[1]"));
        Assert.ThrowsAny<Exception>(() => Json.ParseObject("{broken"));
    }

    [Fact]
    public void ReadsStringsNumbersAndTruth()
    {
        Assert.Equal("7", Json.Str(7.0));
        Assert.Equal("true", Json.Str(true));
        Assert.Null(Json.Str(new List<object>()));
        Assert.Equal(22.5, Json.Num("22.5"));
        Assert.Null(Json.Num("warm"));
        Assert.True(Json.IsTrue("TRUE"));
        Assert.True(Json.IsTrue(2.0));
        Assert.False(Json.IsTrue(0.0));
        Assert.False(Json.IsTrue("yes"));
    }

    [Fact]
    public void WritesCompactEscapedText()
    {
        var text = Json.Write(new Dictionary<string, object> { { "v", "\"up\"" }, { "n", "+1" } });
        Assert.Equal("{\"v\":\"\\\"up\\\"\",\"n\":\"+1\"}", text);
    }
}

public class HomeTests
{
    static EldenixHome Parse(string endpoints, string rooms = "[]", string scenes = "[]")
    {
        return EldenixHome.FromAppSetHome(Json.ParseObject(
            "{\"home\":[{\"rooms\":" + rooms + "}],\"endpoints\":" + endpoints + ",\"scenes\":" + scenes + "}"));
    }

    static string Room(string name, params string[] ids)
    {
        return "{\"name\":\"" + name + "\",\"categorys\":[{\"endpoints\":[" +
            string.Join(",", Array.ConvertAll(ids, i => "{\"id\":\"" + i + "\"}")) + "]}]}";
    }

    [Fact]
    public void RoomTreeGivesRoomAndFirstRoomWins()
    {
        var home = Parse("[{\"id\":\"d1__endpoint_1\",\"name\":\"Ceiling\",\"room\":\"Own\",\"options\":[{\"option_id\":\"OnOff\",\"type\":\"on_off\"}]}," +
                         "{\"id\":\"d1__endpoint_2\",\"options\":[{\"option_id\":\"OnOff\",\"type\":\"on_off\"}]}]",
                         "[" + Room(" Hall ", "d1__endpoint_1") + "," + Room("Kitchen", "d1__endpoint_1") + "]");
        var e = home.Find("d1__endpoint_1");
        Assert.True(e.InRoom);
        Assert.Equal("Hall", e.Room);
        Assert.Equal("Hall - Ceiling", e.Label);
        Assert.Equal(EldenixKind.Light, e.Kind);
        Assert.Equal("d1", e.DeviceId);
        Assert.Equal("endpoint_1", e.EndpointId);
        var outside = home.Find("d1__endpoint_2");
        Assert.False(outside.InRoom);
        Assert.Equal(EldenixKind.None, outside.Kind);
    }

    [Fact]
    public void ClassifyOrderAndUnusableEndpoints()
    {
        string Ep(string id, string options) { return "{\"id\":\"" + id + "\",\"options\":[" + options + "]}"; }
        const string onOff = "{\"option_id\":\"OnOff\",\"type\":\"on_off\"}", slider = "{\"option_id\":\"Slider\",\"type\":\"slider\"}";
        var home = Parse("[" + string.Join(",",
                Ep("ac", "{\"option_id\":\"ac\",\"type\":\"air_conditioner\"}," + slider),
                Ep("sh", "{\"option_id\":\"UpDown\",\"type\":\"eldenix_shutter\"}," + slider),
                Ep("dim", onOff + "," + slider),
                Ep("hidden", onOff.Replace("OnOff", "x") + ",{\"option_id\":\"Slider\",\"type\":\"slider\",\"display\":\"none\"}"),
                Ep("scene", "{\"option_id\":\"scene_slider\",\"type\":\"slider\"}"),
                Ep("__odd", onOff)) + "]",
            "[" + Room("R", "ac", "sh", "dim", "hidden", "scene", "__odd") + "]");
        Assert.Equal(new[] { EldenixKind.Climate, EldenixKind.Shade, EldenixKind.Dimmer, EldenixKind.Light, EldenixKind.None, EldenixKind.Light },
            home.Endpoints.ConvertAll(e => e.Kind));
        Assert.Null(home.Find("__odd").DeviceId);
    }

    [Fact]
    public void ScenesTakeIdOrSceneIdAndAName()
    {
        var home = Parse("[]", "[]", "[{\"id\":\"1\",\"name\":\"Evening\"},{\"scene_id\":7},{\"name\":\"no id\"}]");
        Assert.Equal(2, home.Scenes.Count);
        Assert.Equal("Evening", home.Scenes[0].Name);
        Assert.Equal("7", home.Scenes[1].Id);
        Assert.Equal("Scene 7", home.Scenes[1].Name);
    }
}

public class SettingsTests
{
    [Theory]
    [InlineData("hub.local", 443, "wss://hub.local/wsapi")]
    [InlineData(" hub.local ", 80, "ws://hub.local/wsapi")]
    [InlineData("127.0.0.1", 8765, "ws://127.0.0.1:8765/wsapi")]
    [InlineData("ws://127.0.0.1:1/x", 443, "ws://127.0.0.1:1/x")]
    [InlineData("://hub", 8765, "ws://://hub:8765/wsapi")]
    public void DirectBuildsTheAddress(string server, int port, string expected)
    {
        var s = EldenixSettings.Direct(server, port, " u ", "l");
        Assert.Equal(expected, s.WebSocketUrl);
        Assert.Equal("u", s.Identifier);
        Assert.True(s.IsDirect);
    }
}

using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Xunit;

public class DriverDataTests
{
    [Fact]
    public async Task EachDeviceShowsItsUiDefinitionBoundToItsOwnIds()
    {
        await using (var h = await Harness.StartAsync())
        {
            Assert.Equal(new[] { "_Host_", "_Port_", "EldenixUserId", "EldenixListenId" },
                h.Driver.GetConfigurationController("$root").Items.Select(i => i.Id));
            foreach (var (id, type, file) in new[] { (Harness.Shutter, typeof(EldenixShade), "Shutter"),
                (Harness.Shade, typeof(EldenixShade), "ShadeTilt"), (Harness.Climate, typeof(EldenixClimate), "Climate"),
                (Harness.Scenes, typeof(EldenixScenes), "Scenes") })
            {
                var ui = XDocument.Parse(h.Get(id, "extension:uiDefinition"));
                Assert.Equal(XDocument.Load(AppContext.BaseDirectory + "uidefinitions/" + file + ".xml").ToString(), ui.ToString());
                var properties = h.Driver.GetProperties(id).Keys;
                var commands = type.GetMethods().Select(m => m.GetCustomAttribute<EntityCommandAttribute>()?.Id);
                foreach (var a in ui.Descendants().Attributes())
                    if (a.Name == "property") Assert.Contains(a.Value, properties);
                    else if (a.Name == "command") Assert.Contains(a.Value, commands);
            }
            Assert.Equal("[{sceneId: 1, name: Evening}, {sceneId: 2, name: Scene 2}]", h.Get(Harness.Scenes, "sceneList"));
        }
    }
}

using System.Threading.Tasks;
using Xunit;

public class ReapplyTests
{
    [Fact]
    public async Task AfterASecondApplyDevicesAndScenesSendThroughTheNewConnection()
    {
        await using (var h = await Harness.StartAsync())
        {
            h.Forget();
            Assert.Null(h.Apply());
            await h.Until(() => h.Saw("Home received"));
            Assert.False(h.Saw("added " + Harness.Light));
            h.Run(Harness.Light, "light:on");
            h.Run(Harness.Scenes, "extension:doCommand", "runScene", "1");
            await h.Until(() => h.HubSaw("set_endpoint d1__light OnOff=true") && h.HubSaw("play_scene 1 Evening"));
        }
    }
}

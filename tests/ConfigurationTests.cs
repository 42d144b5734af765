/*
 * Applies the root configuration with one bad item at a time and checks that only that item's key
 * is reported and that nothing is logged. It then checks that a good set is accepted and that the
 * driver starts connecting to the configured host and port.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Xunit;

public class ConfigurationTests
{
    static IDictionary<string, DriverEntityValue?> Values(string host, string user, string listen)
    {
        return new Dictionary<string, DriverEntityValue?>
        {
            { "_Host_", new DriverEntityValue(host) }, { "_Port_", new DriverEntityValue(1L) },
            { "EldenixUserId", new DriverEntityValue(user) }, { "EldenixListenId", new DriverEntityValue(listen) },
        };
    }

    [Fact]
    public async System.Threading.Tasks.Task ApplyReportsEachItemsErrorAndAcceptsAGoodSet()
    {
        var logs = new List<string>();
        using (var driver = new EntryPoint().CreateDriverControllerInstance(
            new DriverControllerCreationArgs { DriverDataDirectoryPath = ".", Log = l => { lock (logs) logs.Add(l); } }))
        {
            var config = driver.GetConfigurationController("$root");
            var apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.Apply;
            // A user id of one space is refused like an empty listen id. Port 1 is the same in
            // every set, so only the varied item can fail.
            Assert.Equal(new[] { "EldenixUserId" }, config.Apply(apply, Values("127.0.0.1", " ", "l")).ItemErrors.Keys);
            Assert.Equal(new[] { "EldenixListenId" }, config.Apply(apply, Values("127.0.0.1", "u", "")).ItemErrors.Keys);
            Assert.Equal(new[] { "_Host_" }, config.Apply(apply, Values("bad host", "u", "l")).ItemErrors.Keys);
            Assert.Empty(logs);
            Assert.Null(config.Apply(apply, Values("127.0.0.1", "u", "l")));
            // The connection is logged some time after Apply returns, so the test polls up to 100
            // times every 50 ms, about five seconds.
            for (int i = 0; i < 100 && logs.Count == 0; i++) await System.Threading.Tasks.Task.Delay(50);
            // The lock matches the one in the log callback, which may run on another thread.
            lock (logs) Assert.StartsWith("Info OTHR - Eldenix: Connecting to ws://127.0.0.1:1/wsapi?", logs[0]);
        }
    }
}

/*
 * Checks that settings survive a save and a fresh load, with both histories newest first, and that
 * a device keeps the serial it once reported as its key.
 */
using Xunit;

namespace Transfero.Tests;

public class AppSettingsTests
{
    [Fact]
    public void Settings_HistoriesPutTheNewestFirstAndSurviveAFreshLoad()
    {
        // App.Settings is shared static state, so the histories may already hold entries; the
        // asserts look only at the first two.
        var settings = App.Settings;
        settings.RecordConnection("Old iPhone");
        settings.RecordConnection("New iPhone");
        settings.RecordExport(3, 300, "/exports/a");
        settings.RecordExport(5, 500, "/exports/b.zip");
        settings.DefaultOrganize = "Month";
        settings.Save();

        var reloaded = AppSettings.Load();

        Assert.Equal(new[] { "New iPhone", "Old iPhone" }, reloaded.ConnectionHistory.Take(2).Select(c => c.Name));
        Assert.Equal((5, 500UL, "/exports/b.zip"), (reloaded.ExportHistory[0].Files, reloaded.ExportHistory[0].Bytes, reloaded.ExportHistory[0].Location));
        Assert.Equal("/exports/a", reloaded.ExportHistory[1].Location);
        Assert.Equal("Month", reloaded.DefaultOrganize);
    }

    [Fact]
    public void Settings_DeviceSeenWithItsSerialKeepsThatKeyWhenItLaterHasNone()
    {
        using var devices = new TestDevices();
        string serial = TestDevices.NewSerial();
        devices.AddIPhone("keyed-iphone", serial: serial);
        // The first connect sees the serial, which the last assert expects to find saved in
        // DeviceKeyMap.
        using (var first = new IPhoneService()) first.TryConnect();

        var spec = devices.Spec("keyed-iphone");
        // With SerialNumber gone from device.json, reading it throws in MediaDevice, so the second
        // connect gets no serial from the device.
        spec.Remove("SerialNumber");
        devices.SetSpec("keyed-iphone", spec);
        using var second = new IPhoneService();
        second.TryConnect();

        Assert.Equal(serial, second.DeviceKey);
        Assert.Equal(serial, AppSettings.Load().DeviceKeyMap["keyed-iphone"]);
    }
}

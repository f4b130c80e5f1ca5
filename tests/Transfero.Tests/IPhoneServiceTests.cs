using MediaDevices;
using Xunit;

namespace Transfero.Tests;

public class IPhoneServiceTests
{
    private static readonly Dictionary<string, object> Camera = new()
    {
        ["FriendlyName"] = "EOS R6", ["Description"] = "Digital camera", ["Manufacturer"] = "Canon",
    };

    // ---- connect ----

    [Fact]
    public void Connect_ChoosesTheAppleDeviceNamedFromItsIdentityAndKeyedBySerial()
    {
        using var devices = new TestDevices();
        // The camera is added first, so picking the iPhone shows that non-Apple devices are
        // skipped.
        devices.AddDevice("a-camera", Camera);
        string serial = TestDevices.NewSerial();
        devices.AddIPhone("b-iphone", serial: serial);
        using var svc = new IPhoneService();

        Assert.Equal(ConnectResult.Connected, svc.TryConnect());

        Assert.Equal("b-iphone", svc.CurrentDeviceId);
        // The display name comes from the device's identity, not from its id.
        Assert.Equal("Anna's iPhone", svc.DeviceName);
        Assert.Equal(serial, svc.DeviceKey);
        Assert.Equal("iPhone 15", svc.Identity.Model);
    }

    [Fact]
    public void Connect_GivesNoDeviceWithoutAnIPhoneAndFoundButFailedWhenItIsLocked()
    {
        using var devices = new TestDevices();
        devices.AddDevice("a-camera", Camera);
        using var svc = new IPhoneService();
        Assert.Equal(ConnectResult.NoDevice, svc.TryConnect());

        // The same service is retried once a locked iPhone appears. Finding it but failing must
        // leave it disconnected.
        devices.AddIPhone("b-iphone", locked: true);
        Assert.Equal(ConnectResult.FoundButFailed, svc.TryConnect());
        Assert.False(svc.IsConnected);
    }

    [Fact]
    public void Connect_PreferredDeviceIsChosenOnceOnly()
    {
        using var devices = new TestDevices();
        devices.AddIPhone("a", name: "First iPhone");
        devices.AddIPhone("b", name: "Second iPhone");
        // PreferredDeviceId applies to one connect only. After Disconnect, the next connect picks
        // the first device listed.
        using var svc = new IPhoneService { PreferredDeviceId = "b" };

        svc.TryConnect();
        Assert.Equal("Second iPhone", svc.DeviceName);
        Assert.Equal(new[] { "a", "b" }, svc.LastSeenDevices.Select(d => d.Id));

        svc.Disconnect();
        svc.TryConnect();
        Assert.Equal("First iPhone", svc.DeviceName);
    }

    // ---- identity ----

    [Fact]
    public void Identity_GenericNameKeepsTheRememberedNameAndBatteryOfZeroIsUnknown()
    {
        using var devices = new TestDevices();
        string serial = TestDevices.NewSerial();
        // A battery level of 0 is read as unknown (null), not as empty.
        devices.AddIPhone("p", name: "Anna's iPhone", serial: serial, battery: 0);
        using (var first = new IPhoneService())
        {
            first.TryConnect();
            Assert.Null(first.Identity.BatteryPercent);
        }

        // Re-adding the same id and serial with a generic name keeps the name remembered from the
        // first connection, while the battery is read afresh.
        devices.AddIPhone("p", name: "Apple iPhone", serial: serial, battery: 55);
        using var second = new IPhoneService();
        second.TryConnect();

        Assert.Equal("Anna's iPhone", second.DeviceName);
        Assert.Equal(55, second.Identity.BatteryPercent);
    }

    // ---- read library ----

    [Fact]
    public void ReadLibrary_ScanOfTheDeviceSurvivesTheCacheWithUserDataAndThumbnails()
    {
        using var devices = new TestDevices();
        devices.AddIPhone("p");
        devices.AddFile("p", "DCIM/100APPLE/IMG_0001.HEIC");
        devices.AddFile("p", "DCIM/100APPLE/IMG_0002.MOV");
        using var svc = new IPhoneService();
        svc.TryConnect();

        // A null progress callback must be tolerated.
        var files = svc.EnumerateMedia(null!, CancellationToken.None);

        // Paths come back backslash-rooted even though forward slashes were used when adding.
        Assert.Equal(new[] { @"\DCIM\100APPLE\IMG_0001.HEIC", @"\DCIM\100APPLE\IMG_0002.MOV" }, files.Select(f => f.Path));
        Assert.False(svc.LastScanIncomplete);
        string key = svc.DeviceKey;
        LibraryCache.Save(key, files);
        Assert.Equal(files, LibraryCache.Load(key));

        var user = new UserData();
        user.Favorites.Add(files[0].Path);
        user.Albums["Trip"] = new List<string> { files[1].Path };
        LibraryCache.SaveUserData(key, user);
        LibraryCache.SaveThumb(key, files[0].Path, new byte[] { 9, 8, 7 });

        var loaded = LibraryCache.LoadUserData(key);
        Assert.Equal(new[] { files[0].Path }, loaded.Favorites);
        Assert.Equal(new[] { files[1].Path }, loaded.Albums["Trip"]);
        Assert.Equal(new byte[] { 9, 8, 7 }, LibraryCache.LoadThumb(key, files[0].Path));
        Assert.Null(LibraryCache.LoadThumb(key, files[1].Path));
    }

    [Fact]
    public void ReadLibrary_UserDataThatCannotBeReadIsNotSavedOver()
    {
        string key = TestDevices.NewSerial(), favorite = $@"\DCIM\{key}.HEIC";
        var user = new UserData();
        user.Favorites.Add(favorite);
        LibraryCache.SaveUserData(key, user);
        string file = Directory.GetFiles(LibraryCache.Root, "userdata.json", SearchOption.AllDirectories)
            .Single(f => File.ReadAllText(f).Contains(key));
        // Dropping the last 5 bytes leaves unreadable JSON. Loading then yields empty user data,
        // and saving must leave the damaged file byte-for-byte unchanged.
        byte[] partial = File.ReadAllBytes(file)[..^5];
        File.WriteAllBytes(file, partial);

        var loaded = LibraryCache.LoadUserData(key);
        Assert.Empty(loaded.Favorites);
        loaded.Favorites.Add(@"\DCIM\IMG_0002.HEIC");
        LibraryCache.SaveUserData(key, loaded);

        Assert.Equal(partial, File.ReadAllBytes(file));
    }

    [Fact]
    public void EnumerateMedia_KeepsPhotosAndVideosDatedByTheFileElseByTheFolder()
    {
        using var devices = new TestDevices();
        devices.AddIPhone("p");
        // A 1980-01-01 file date counts as missing, so the date comes from the folder name
        // 202403__, giving 2024-03-01.
        devices.AddFile("p", "DCIM/202403__/IMG_0001.JPG", date: new DateTime(1980, 1, 1));
        devices.AddFile("p", "DCIM/202403__/IMG_0002.mov", date: new DateTime(2023, 7, 4, 9, 30, 0));
        // .AAE sidecars and non-media files are dropped, and a lowercase .mov still counts as
        // video.
        devices.AddFile("p", "DCIM/202403__/IMG_0002.AAE");
        devices.AddFile("p", "DCIM/notes.txt");
        // "Misc" gives no folder date, so a 1970 file date leaves DateTime.MinValue.
        devices.AddFile("p", "DCIM/Misc/IMG_0003.PNG", date: new DateTime(1970, 1, 1));
        using var svc = new IPhoneService();
        svc.TryConnect();

        var files = svc.EnumerateMedia(null!, CancellationToken.None);

        Assert.Equal(new[] { "IMG_0001.JPG", "IMG_0002.mov", "IMG_0003.PNG" }, files.Select(f => f.Name));
        Assert.Equal(new[] { false, true, false }, files.Select(f => f.IsVideo));
        Assert.Equal(new DateTime(2024, 3, 1), files[0].Date);
        Assert.Equal(new DateTime(2023, 7, 4, 9, 30, 0), files[1].Date);
        Assert.Equal(DateTime.MinValue, files[2].Date);
    }

    [Fact]
    public void EnumerateMedia_ReadsFilesAtTheDepthLimitButNoDeeper()
    {
        using var devices = new TestDevices();
        devices.AddIPhone("p");
        // A file four folders deep is read, and one five folders deep is not.
        devices.AddFile("p", "a/b/c/d/AT_LIMIT.JPG");
        devices.AddFile("p", "a/b/c/d/e/TOO_DEEP.JPG");
        using var svc = new IPhoneService();
        svc.TryConnect();

        var files = svc.EnumerateMedia(null!, CancellationToken.None);

        Assert.Equal(new[] { "AT_LIMIT.JPG" }, files.Select(f => f.Name));
    }

    [Fact]
    public void EnumerateMedia_ReportsProgressEvery25AndASnapshotEvery400()
    {
        using var devices = new TestDevices();
        devices.AddIPhone("p");
        // With 410 files, progress comes at 25, 50 … 400 (16 reports) and there is none at 410.
        // One snapshot of 400 is sent, and the last 10 files form no snapshot.
        for (int i = 0; i < 410; i++) devices.AddFile("p", $"DCIM/IMG_{i:0000}.JPG");
        using var svc = new IPhoneService();
        svc.TryConnect();
        var progress = new List<int>();
        var batches = new List<int>();

        var files = svc.EnumerateMedia(progress.Add, CancellationToken.None, b => batches.Add(b.Count));

        Assert.Equal(410, files.Count);
        Assert.Equal(Enumerable.Range(1, 16).Select(n => n * 25), progress);
        Assert.Equal(new[] { 400 }, batches);
    }

    // ---- unplug ----

    [Fact]
    public void Unplug_DeviceIsGoneAndTheFailedDownloadDropsTheSessionOnce()
    {
        using var devices = new TestDevices();
        string folder = devices.AddIPhone("p");
        devices.AddFile("p", "DCIM/IMG_0001.JPG");
        using var svc = new IPhoneService();
        svc.TryConnect();

        // Deleting the device folder stands in for unplugging it.
        Directory.Delete(folder, true);

        Assert.False(svc.IsStillPresent());
        Assert.Throws<NotConnectedException>(() => svc.DownloadBytes(@"\DCIM\IMG_0001.JPG"));
        Assert.False(svc.IsConnected);
        // The session drop is reported once, then cleared.
        Assert.True(svc.ConsumeSessionDrop());
        Assert.False(svc.ConsumeSessionDrop());
    }

    // ---- save to PC ----

    [Fact]
    public void SaveToPc_WritesTheSameBytesWhileCountingAndThumbnailsComeOnlyForJpeg()
    {
        using var devices = new TestDevices();
        devices.AddIPhone("p");
        // 100,000 bytes gives more than one progress report. Counts are cumulative, never
        // decrease, and end at the file length.
        byte[] photo = new byte[100_000];
        new Random(7).NextBytes(photo);
        devices.AddFile("p", "DCIM/IMG_0001.JPG", photo);
        devices.AddFile("p", "DCIM/IMG_0002.HEIC");
        using var svc = new IPhoneService();
        svc.TryConnect();
        string dest = Path.Combine(Directory.CreateTempSubdirectory("transfero-export-").FullName, "IMG_0001.JPG");
        var counts = new List<long>();

        svc.DownloadToFile(@"\DCIM\IMG_0001.JPG", dest, counts.Add);

        Assert.Equal(photo, File.ReadAllBytes(dest));
        Assert.Equal(photo.Length, counts[^1]);
        Assert.True(counts.Count > 1 && counts.SequenceEqual(counts.Order()));

        // A JPEG's thumbnail is its own bytes. HEIC gets null with the not-found flag set.
        Assert.Equal(photo, svc.DownloadThumbnail(@"\DCIM\IMG_0001.JPG", out bool jpegNotFound));
        Assert.False(jpegNotFound);
        Assert.Null(svc.DownloadThumbnail(@"\DCIM\IMG_0002.HEIC", out bool heicNotFound));
        Assert.True(heicNotFound);
    }

    // ---- dashboard ----

    [Fact]
    public void Dashboard_RefreshReadsBatteryAndStorageAndOnlyAppleDevicesAreListed()
    {
        using var devices = new TestDevices();
        devices.AddDevice("a-camera", Camera);
        devices.AddIPhone("b-iphone", battery: 80);
        using var svc = new IPhoneService();
        svc.TryConnect();

        var spec = devices.Spec("b-iphone");
        // The spec changes after connecting, so only RefreshIdentity can pick up the new battery
        // and free space. StorageTotal was not touched and keeps its earlier value.
        spec["PowerLevel"] = 42;
        spec["AvailableFreeSpace"] = 1_000_000L;
        devices.SetSpec("b-iphone", spec);
        svc.RefreshIdentity();

        Assert.Equal(42, svc.Identity.BatteryPercent);
        Assert.Equal(128_000_000_000UL, svc.Identity.StorageTotal);
        Assert.Equal(1_000_000UL, svc.Identity.StorageFree);
        Assert.Equal(new[] { "b-iphone" }, svc.ListVisibleDevices().Select(d => d.Id));
    }
}

/*
 * A test a job of ShopRefresh, loaded as the start loads it; a second runner plays the other side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using Fusion;
using HarmonyLib;
using ModSettingsMenu.Api;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test, so the field initializers build fresh save, day, store
/// and computer objects whose constructors replace each static Instance.
/// </summary>
public sealed class ShopRefreshTests : IDisposable {
    /// <summary>
    /// Message kinds, as read back from byte 8 of each payload.
    /// </summary>
    private const int Hello = 1, State = 2, Ask = 3;
    private const string Id = "WELDEVEL.ShiftAtMidnight.ShopRefresh", Price = "额外刷新价格", Count = "每班初始刷新次数", Mode = "刷新模式";
    /// <summary>
    /// Static and raised by each Start, so every test listens on a new loopback port, the first
    /// being 47311.
    /// </summary>
    private static int port = 47310;
    private readonly string cfg = Path.GetTempFileName();
    private readonly NetworkRunner runner = new(), peer = new();
    /// <summary>
    /// Every reliable payload that peer receives, kept as the ints at bytes 8 and 16.
    /// </summary>
    private readonly List<(int Kind, int Value)> got = [];
    private readonly PurchaseManager shop;
    private readonly SaveManager save = new() { money = 120 };
    private readonly CurrentDayManager day = new() { alreadySetUpDay = true };
    private readonly StoreManager store = new();
    private readonly Computer computer = new() { Interacting = true };
    private ShopRefresh plugin;

    public ShopRefreshTests() => shop = new() { Object = new() { Id = new(7) }, Runner = runner };

    /// <summary>
    /// With host true, the shop's runner serves and peer joins; with false the roles swap. The
    /// ClientToServer flag on peer lets its Poll hand client data to callbacks when it is the one
    /// hosting.
    /// </summary>
    private void Start(bool host = true) {
        (host ? runner : peer).StartGame(true, ++port);
        peer.Config.Network.ReliableDataTransferModes = NetworkConfiguration.ReliableDataTransfers.ClientToServer;
        (host ? peer : runner).StartGame(false, port);
        var events = new GameObject("peer").AddComponent<NetworkEvents>();
        events.OnReliableData = new();
        events.OnReliableData.AddListener((_, _, _, d) => got.Add((BitConverter.ToInt32(d.AsSpan(8)), BitConverter.ToInt32(d.AsSpan(16)))));
        peer.AddCallbacks(events);
        // Loaded only after both runners have started, in the same order as Program.
        plugin = new ShopRefresh { Config = new ConfigFile(cfg), Log = new ManualLogSource("test") };
        plugin.Load();
        Frame();
    }

    public void Dispose() {
        plugin?.Unload();
        runner.Shutdown();
        peer.Shutdown();
        File.Delete(cfg);
    }

    /// <summary>
    /// Polls runner and the shop but not peer; Until polls peer.
    /// </summary>
    private void Frame(float seconds = 0.3f) {
        Time.unscaledTime += seconds;
        Time.frameCount++;
        runner.Poll();
        shop.Update();
    }

    /// <summary>
    /// Runs up to 400 rounds of a 5 ms sleep and a 0.02 s frame, about 8 s of game time, then fails
    /// if the condition still does not hold.
    /// </summary>
    private void Until(Func<bool> done) {
        for (var i = 0; i < 400 && !done(); i++) {
            Thread.Sleep(5);
            Frame(0.02f);
            peer.Poll();
        }
        Assert.True(done());
    }

    private void Set(string key, string value) => plugin.Config["房主设置", key].SetSerializedValue(value);
    private string Entry(string key) => plugin.Config["房主设置", key].GetSerializedValue();
    /// <summary>
    /// Six ints in 24 bytes: a fixed first int, 7 (the shop object's id set in the constructor),
    /// the kind at byte 8, 0, the value at byte 16 and 0.
    /// </summary>
    private static byte[] Message(int kind, int value) => [.. new[] { 0x31524853, 7, kind, 0, value, 0 }.SelectMany(BitConverter.GetBytes)];
    /// <summary>
    /// Used as a Harmony prefix; returning false skips the patched method.
    /// </summary>
    private static bool Skip() => false;

    [Fact]
    public void LoadBindsDefaultsRegistersAndPatches() {
        Start();
        Assert.Equal(["用完后购买", "50", "3"], new[] { Mode, Price, Count }.Select(Entry));
        Assert.Equal("商店刷新", ModSettingsRegistry.Mods[Id].Name);
        Assert.Equal(3, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Id)));
        Assert.Equal("$50", shop.refreshesText.text);
    }

    [Fact]
    public void SettingsClampIntoRange() {
        Start();
        // Price clamps into 0 to 10000 and the count into 0 to 999, so 20000 becomes 10000 and -1
        // becomes 0.
        foreach (var (key, value, want) in new[] { (Price, "20000", "10000"), (Price, "-5", "0"), (Count, "1000", "999"), (Count, "-1", "0") }) {
            Set(key, value);
            Assert.Equal(want, Entry(key));
        }
    }

    [Fact]
    public void CustomCountIsSetOnceWhenTheDayIsSetUp() {
        // Written before Start because ConfigFile reads the file when constructed and Bind applies
        // the saved lines.
        File.WriteAllLines(cfg, ["[房主设置]", "刷新模式 = 自定义次数", "每班初始刷新次数 = 5"]);
        day._waitingOnNetworkSpawn = true;
        Start();
        // Nothing is set while _waitingOnNetworkSpawn is true. The first frame after it clears
        // sets 5, and a later change to 1 survives the next frame, so the count is set only once.
        Assert.Equal(0, save.refreshes);
        day._waitingOnNetworkSpawn = false;
        Frame();
        Assert.Equal(5, save.refreshes);
        save.refreshes = 1;
        Frame();
        Assert.Equal(1, save.refreshes);
    }

    [Fact]
    public void CounterShowsThePriceOnlyWithNoRestocksLeft() {
        Start();
        Set(Price, "0");
        Frame();
        Assert.Equal("免费", shop.refreshesText.text);
        save.refreshes = 2;
        Frame();
        // With restocks left, the counter shows the count, not the price.
        Assert.Equal("x2", shop.refreshesText.text);
        save.refreshes = 0;
        Set(Mode, "原版");
        Frame();
        // After a mode change with none left, the counter keeps its old text.
        Assert.Equal("x2", shop.refreshesText.text);
    }

    [Fact]
    public void HostBuysARestockOnce() {
        Start();
        // Starting from 120 with price 50, the first click buys, leaving 70 and one restock. The
        // second comes before Rpc_Refresh's one-second wait ends and is expected to change
        // nothing.
        shop.TryRefresh();
        shop.TryRefresh();
        Assert.Equal((70, 1), (save.money, shop.restocks));
        // After the wait, Rpc_Refresh is skipped by Skip, and the click is expected to charge
        // nothing.
        Frame(1.1f);
        var patch = new Harmony("test");
        patch.Patch(AccessTools.Method(typeof(PurchaseManager), nameof(PurchaseManager.Rpc_Refresh)), prefix: new HarmonyMethod(typeof(ShopRefreshTests), nameof(Skip)));
        try {
            shop.TryRefresh();
        } finally { patch.UnpatchAll("test"); }
        Assert.Equal((70, 1), (save.money, shop.restocks));
    }

    [Fact]
    public void RefusalsAlertAndChargeNothing() {
        Start();
        shop.eodBus.activeInHierarchy = true;
        // While eodBus is active, a click only raises an alert.
        shop.TryRefresh();
        Assert.Equal(("班次结束时无法刷新", 120), (store.alert, save.money));
        shop.eodBus.activeInHierarchy = false;
        Set(Price, "60");
        // After the price changes, the first click only alerts and shows $60. The second click
        // charges 60, leaving 60.
        shop.TryRefresh();
        Assert.Equal(("请确认刷新价格后再点击", 120, "$60"), (store.alert, save.money, shop.refreshesText.text));
        shop.TryRefresh();
        Assert.Equal(60, save.money);
        Frame(1.1f);
        save.money = 10;
        // Once the restock wait has passed, 10 is below the price of 60, so the click alerts and
        // charges nothing.
        shop.TryRefresh();
        Assert.Equal(("店铺余额不足", 10), (store.alert, save.money));
        (store.alert, save.money, computer.Interacting) = (null, 120, false);
        // With computer.Interacting false, the click is expected to do nothing: no alert, no
        // charge, and restocks stays at 1.
        shop.TryRefresh();
        Assert.Equal((null, 120, 1), (store.alert, save.money, shop.restocks));
    }

    [Fact]
    public void HostAnswersHelloBroadcastsPricesAndBuysAnAskOnce() {
        Start();
        peer.SendReliableDataToServer(default, Message(Hello, 0));
        // The host answers Hello with State carrying the price 50, and after the price change it
        // broadcasts 70.
        Until(() => got.Contains((State, 50)));
        Set(Price, "70");
        Until(() => got.Contains((State, 70)));
        got.Clear();
        // Two Asks at 70 buy once: 120 - 70 = 50 and one restock. The wait ends when a fresh State
        // 70 arrives after the clear.
        peer.SendReliableDataToServer(default, Message(Ask, 70));
        peer.SendReliableDataToServer(default, Message(Ask, 70));
        Until(() => got.Contains((State, 70)));
        Assert.Equal((50, 1), (save.money, shop.restocks));
    }

    [Fact]
    public void ClientShowsTheHostsPriceAndAsksAtIt() {
        Start(host: false);
        Set(Mode, "无限刷新");
        Until(() => got.Contains((Hello, 0)));
        // Player 2 is the client, because the host numbers joiners from 2.
        peer.SendReliableDataToPlayer(new(2), default, Message(State, 80));
        Until(() => shop.refreshesText.text == "$80");
        var hellos = got.Count;
        shop.TryRefresh();
        Until(() => got.Contains((Ask, 80)));
        // Jumps 4 s and expects only the Ask since the click, with no repeated Hello or Ask.
        Frame(4);
        Thread.Sleep(50);
        peer.Poll();
        Assert.Equal(hellos + 1, got.Count);
    }

    [Fact]
    public void UnloadRemovesPatchesRegistrationAndTransfers() {
        Start();
        // Reads the plug-in's private static events field and destroys its object before a frame
        // runs.
        UnityEngine.Object.Destroy(((NetworkEvents)typeof(ShopRefresh).GetField("events", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).gameObject);
        Frame();
        var transfers = runner.Config.Network.ReliableDataTransferModes;
        plugin.Unload();
        // Loading set ClientToServer on runner, and Unload puts it back to 0.
        Assert.Equal(NetworkConfiguration.ReliableDataTransfers.ClientToServer, transfers);
        Assert.Equal(0, (int)runner.Config.Network.ReliableDataTransferModes);
        Assert.False(Harmony.HasAnyPatches(Id));
        Assert.False(ModSettingsRegistry.Mods.ContainsKey(Id));
        // With refreshes at 0, the unpatched TryRefresh returns at once, so 120 and no restocks
        // show that no patch remains.
        shop.TryRefresh();
        Assert.Equal((120, 0), (save.money, shop.restocks));
    }
}

/*
 * Sets up the host's shop restock settings, registers them with the mod settings menu and hooks
 * the game with Harmony. It patches in three places: a prefix on the network events' reliable-data
 * callback routed to Receive, a postfix on the shop's Update that drives Tick, and a prefix on
 * TryRefresh that takes over restocks. The static fields are shared by all parts of the class and
 * are reset by Detach, and by Tick when the shop or runner changes. Unload detaches the network
 * hook before removing the patches.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Fusion;
using Fusion.Sockets;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ModSettingsMenu.Api;
using TMPro;
using UnityEngine;

[BepInDependency("IceBoxStudio.ShiftAtMidnight.ModSettingsMenu")]
[BepInPlugin(Id, "ShopRefresh", "1.0.1")]
public sealed partial class ShopRefresh : BasePlugin {
    private const string Id = "WELDEVEL.ShiftAtMidnight.ShopRefresh";
    private const string Paid = "用完后购买";
    private const string Free = "无限刷新";
    private const string Custom = "自定义次数";
    private static ConfigEntry<string> mode;
    private static ConfigEntry<int> price;
    private static ConfigEntry<int> initial;
    private static PurchaseManager current;
    private static bool initialized, busy, warned;
    private static float blockedUntil, nextTick;
    /// <summary>
    /// -1 means no price: shown is the last quote Tick displayed, and remoteQuote is the price a
    /// client uses instead of its own settings.
    /// </summary>
    private static int shown = -1, remoteQuote = -1;
    private static string label;
    private static readonly HashSet<int> peers = [];
    private static Harmony patches;
    private static ManualLogSource logger;

    public override void Load() {
        logger = Log;
        mode = Config.Bind("房主设置", "刷新模式", Paid,
            new ConfigDescription("默认先用完原版次数，再用店铺余额购买。自定义次数用完即止。",
                new AcceptableValueList<string>("原版", Paid, Custom, Free)));
        price = Config.Bind("房主设置", "额外刷新价格", 50,
            new ConfigDescription("输入 0 至 10000 的整数，单位为美元。设为 0 即免费。", new IntegerInput(10000)));
        initial = Config.Bind("房主设置", "每班初始刷新次数", 3,
            new ConfigDescription("输入 0 至 999 的整数。仅在自定义次数模式下于每班开始时生效。", new IntegerInput(999)));
        ModSettingsRegistry.Register(Id, new ModSettingsModOptions {
            Name = "商店刷新",
            Description = "本局以房主设置为准。队友修改设置仅在自己当房主时生效。",
            Version = "1.0.1"
        });
        patches = new Harmony(Id);
        patches.Patch(AccessTools.Method(typeof(NetworkEvents), nameof(NetworkEvents.Fusion_INetworkRunnerCallbacks_OnReliableDataReceived)), prefix: new HarmonyMethod(typeof(ShopRefresh), nameof(Receive)));
        patches.Patch(AccessTools.Method(typeof(PurchaseManager), nameof(PurchaseManager.Update)), postfix: new HarmonyMethod(typeof(ShopRefresh), nameof(UpdateShop)));
        patches.Patch(AccessTools.Method(typeof(PurchaseManager), nameof(PurchaseManager.TryRefresh)), prefix: new HarmonyMethod(typeof(ShopRefresh), nameof(BeforeRefresh)));
        Log.LogInfo("ShopRefresh loaded");
    }

    public override bool Unload() {
        Detach();
        patches.UnpatchSelf();
        ModSettingsRegistry.Unregister(Id);
        return true;
    }

    private static void UpdateShop() {
        // Unscaled time keeps the 0.25 s throttle running whatever the time scale is, so Tick runs
        // at most about four times a second.
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 0.25f;
        Tick();
    }

    private static void Warn(Exception e) {
        // Only the first exception is logged until Tick reattaches and clears warned.
        if (warned) return;
        warned = true;
        logger.LogWarning(e);
    }
}

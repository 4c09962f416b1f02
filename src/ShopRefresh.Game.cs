/*
 * Runs the paid and free restock behaviour on the shop. Tick keeps the network hook bound to the
 * live shop, sets the custom per-shift count once on the host, and shows the price in place of the
 * counter when no restocks remain. BeforeRefresh takes over the click only in that state: the host
 * charges through Buy, and a client sends Ask to the host.
 */
using System;
using Fusion;
using Fusion.Sockets;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public sealed partial class ShopRefresh {
    private static bool Live(PurchaseManager p) => p && p.Object && p.Object.IsValid && p.Runner && p.Runner.IsRunning && SaveManager.Instance && p.refreshBTN && p.refreshesText;

    private static int Quote() {
        // Without state authority the local settings are ignored and the price is whatever
        // remoteQuote holds. On the host, a price of 20000 is clamped to 10000.
        if (!current || !current.HasStateAuthority) return remoteQuote;
        return mode.Value switch {
            Paid => Math.Clamp(price.Value, 0, 10000),
            Free => 0,
            _ => -1
        };
    }

    internal static void Tick() {
        try {
            var p = PurchaseManager.Instance;
            if (!Live(p)) return;
            // A new shop, a new runner or a destroyed events object triggers a full reattach,
            // which also restarts the once-per-shop setup and the label tracking.
            if (current != p || runner != p.Runner || !events) {
                Detach();
                Attach(p.Runner);
                current = p;
                initialized = warned = false;
                blockedUntil = 0;
                shown = -1;
                label = null;
            }
            Sync(p);
            var day = CurrentDayManager.Instance;
            if (!initialized && p.HasStateAuthority && day && day.alreadySetUpDay && !day._waitingOnNetworkSpawn) {
                initialized = true;
                if (mode.Value == Custom) p.Rpc_SetRefreshesForAllClients(Math.Clamp(initial.Value, 0, 999));
            }
            var refreshes = SaveManager.Instance.refreshes;
            // While free restocks remain the quote is forced to -1 and the game's counter stays;
            // with price 50 and 0 left, the label becomes $50.
            var quote = refreshes > 0 ? -1 : Quote();
            if (quote >= 0) {
                label = quote == 0 ? "免费" : "$" + quote;
                if (p.refreshesText.text != label) p.refreshesText.text = label;
            } else if (label != null) {
                if (p.refreshesText.text == label) p.refreshesText.text = "x" + refreshes;
                label = null;
            }
            shown = quote;
        } catch (Exception e) { Warn(e); }
    }

    private static void Alert(string text) {
        if (StoreManager.Instance) StoreManager.Instance.SetAlert(text, "red");
    }

    private static bool BeforeRefresh(PurchaseManager __instance) {
        try {
            var p = __instance;
            if (!Live(p) || SaveManager.Instance.refreshes > 0) return true;
            var cost = Quote();
            if (cost < 0) return true;
            if (!Computer.Instance || !Computer.Instance.Interacting || !p.refreshBTN.interactable) return false;
            if (p.eodBus && p.eodBus.activeInHierarchy) {
                Alert("班次结束时无法刷新");
                return false;
            }
            // A stale displayed price refuses the click and updates the label, so a second click
            // at the shown price goes through.
            if (current != p || cost != shown || label != p.refreshesText.text) {
                Tick();
                Alert("请确认刷新价格后再点击");
                return false;
            }
            if (cost > 0 && SaveManager.Instance.money < cost) {
                Alert("店铺余额不足");
                return false;
            }
            if (Time.unscaledTime < blockedUntil) return false;
            if (p.HasStateAuthority) Buy(p, cost);
            else {
                Send(default, Ask, cost);
                blockedUntil = Time.unscaledTime + 1;
            }
            return false;
        } catch (Exception e) {
            Warn(e);
            return false;
        }
    }

    private static void Buy(PurchaseManager p, int cost) {
        var save = SaveManager.Instance;
        // Checks everything again against the host's own Quote, so a cost that no longer matches
        // the price is ignored; busy blocks a nested call during Rpc_Refresh.
        if (busy || Time.unscaledTime < blockedUntil || !p.refreshBTN.interactable || (p.eodBus && p.eodBus.activeInHierarchy) || save.refreshes > 0 || cost < 0 || cost != Quote() || (cost > 0 && save.money < cost)) return;
        busy = true;
        try {
            p.Rpc_Refresh();
            // Money is taken only if the button stopped being interactable after Rpc_Refresh. With
            // a balance of 120 and a price of 50, the balance becomes 70 and totalSpent rises by
            // 50.
            if (p.refreshBTN.interactable) return;
            blockedUntil = Time.unscaledTime + 0.5f;
            revision++;
            if (cost > 0) {
                save.money -= cost;
                totalSpent += cost;
            }
            Broadcast(State, Quote());
            p.LoadTotalBalance();
        } finally { busy = false; }
    }
}

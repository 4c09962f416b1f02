/*
 * Carries shop state between host and clients over Fusion reliable data. Attach registers a
 * dedicated NetworkEvents object as runner callbacks and, on the server, turns on client-to-server
 * reliable transfers if they were off. Detach undoes both and clears the shared state. Sync runs
 * on every Tick: the host broadcasts the price when it changes, and a client sends Hello every
 * three seconds until connected is set.
 */
using System;
using System.Reflection;
using Fusion;
using Fusion.Sockets;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public sealed partial class ShopRefresh {
    private const int Hello = 1, State = 2, Ask = 3, Magic = 0x31524853;
    private static NetworkRunner runner;
    private static NetworkEvents events;
    private static int revision, lastPrice, totalSpent;
    private static bool connected, changedMode;
    private static float retry;

    private static void Attach(NetworkRunner r) {
        runner = r;
        events = new GameObject("ShopRefresh.Network").AddComponent<NetworkEvents>();
        // Each public, writable UnityEvent-typed property declared on NetworkEvents that is still
        // null gets a new instance before registration.
        foreach (var prop in typeof(NetworkEvents).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
            if (prop.CanWrite && typeof(UnityEventBase).IsAssignableFrom(prop.PropertyType) && prop.GetValue(events) == null)
                prop.SetValue(events, Activator.CreateInstance(prop.PropertyType));
        }
        r.AddCallbacks(events.Cast<INetworkRunnerCallbacks>());
        if (r.IsServer) {
            var net = r.Config.Network;
            changedMode = (net.ReliableDataTransferModes & NetworkConfiguration.ReliableDataTransfers.ClientToServer) == 0;
            // changedMode records that the flag was turned on here, so Detach clears it only in
            // that case.
            if (changedMode)
                net.ReliableDataTransferModes |= NetworkConfiguration.ReliableDataTransfers.ClientToServer;
        }
    }

    private static void Detach() {
        if (runner && events is not null && runner.IsRunning) {
            runner.RemoveCallbacks(events.Cast<INetworkRunnerCallbacks>());
            if (changedMode) runner.Config.Network.ReliableDataTransferModes &= ~NetworkConfiguration.ReliableDataTransfers.ClientToServer;
        }
        if (events) UnityEngine.Object.Destroy(events.gameObject);
        runner = null;
        current = null;
        events = null;
        revision = totalSpent = 0;
        // -1 equals the no-price quote, so a host in a mode without a price broadcasts nothing
        // until a price appears.
        lastPrice = -1;
        connected = changedMode = false;
        remoteQuote = -1;
        retry = 0;
        peers.Clear();
    }

    private static void Sync(PurchaseManager p) {
        if (p.HasStateAuthority) {
            var quote = Quote();
            if (quote == lastPrice) return;
            lastPrice = quote;
            revision++;
            Broadcast(State, quote);
            return;
        }
        if (!connected && Time.unscaledTime >= retry) {
            retry = Time.unscaledTime + 3;
            Send(default, Hello, 0);
        }
    }

    private static void Broadcast(int kind, int value) {
        if (peers.Count == 0) return;
        var players = runner.ActivePlayers.GetEnumerator();
        var ids = players.Cast<Il2CppSystem.Collections.IEnumerator>();
        while (ids.MoveNext()) {
            var player = players.Current;
            // Only real remote players whose id is in peers are sent to; with an empty set nothing
            // goes out.
            if (player.IsRealPlayer && player != runner.LocalPlayer && peers.Contains(player.PlayerId)) Send(player, kind, value);
        }
    }

    private static void Send(PlayerRef player, int kind, int value) {
        // Six four-byte fields: marker, shop object id, kind, revision, value, totalSpent. Send
        // reads current, so Tick must have set it first.
        var data = new byte[24];
        BitConverter.TryWriteBytes(data, Magic);
        BitConverter.TryWriteBytes(data.AsSpan(4), current.Object.Id.Raw);
        BitConverter.TryWriteBytes(data.AsSpan(8), kind);
        BitConverter.TryWriteBytes(data.AsSpan(12), revision);
        BitConverter.TryWriteBytes(data.AsSpan(16), value);
        BitConverter.TryWriteBytes(data.AsSpan(20), totalSpent);
        var key = ReliableKey.FromInts(Magic, kind, revision, Time.frameCount);
        var bytes = new Il2CppStructArray<byte>(data);
        // The host sends to the given player; a client always sends to the host and ignores
        // player.
        if (runner.IsServer) runner.SendReliableDataToPlayer(player, key, bytes);
        else runner.SendReliableDataToServer(key, bytes);
    }

    private static bool Receive(NetworkEvents __instance, PlayerRef player, ArraySegment<byte> data) {
        try {
            // Only our own events object and 24-byte messages with Magic and current's shop id are
            // ours; anything else goes on to the game.
            if (!events || __instance != events || !current || data.Count != 24) return true;
            var bytes = data.AsSpan();
            if (BitConverter.ToInt32(bytes) != Magic || BitConverter.ToUInt32(bytes[4..]) != current.Object.Id.Raw) return true;
            var kind = BitConverter.ToInt32(bytes[8..]);
            var value = BitConverter.ToInt32(bytes[16..]);
            if (current.HasStateAuthority) {
                if (kind != Hello && kind != Ask) return false;
                peers.Add(player.PlayerId);
                if (kind == Hello) Send(player, State, Quote());
                else Buy(current, value);
            } else if (kind == State) {
                remoteQuote = value;
                revision = BitConverter.ToInt32(bytes[12..]);
                totalSpent = BitConverter.ToInt32(bytes[20..]);
                connected = true;
                Tick();
            }
            return false;
        } catch (Exception e) {
            Warn(e);
            return false;
        }
    }
}

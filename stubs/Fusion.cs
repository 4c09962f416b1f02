/*
 * Stand-in for the network layer (Photon Fusion) over TCP on 127.0.0.1: reliable data and the host's
 * SaveManager money and restocks reach the other side, delivered by Poll each frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Fusion.Sockets;
using UnityEngine;
using UnityEngine.Events;

namespace Fusion.Sockets {
    public readonly record struct ReliableKey(int A, int B, int C, int D) {
        public static ReliableKey FromInts(int a, int b, int c, int d) => new(a, b, c, d);
    }
}

namespace Fusion {
    public readonly record struct PlayerRef(int PlayerId) {
        public bool IsRealPlayer => PlayerId > 0;
    }

    public readonly record struct NetworkId(uint Raw);

    public class NetworkObject : MonoBehaviour {
        public NetworkId Id;
        public bool IsValid => this;
    }

    public class NetworkBehaviour : MonoBehaviour {
        public NetworkObject Object;
        public NetworkRunner Runner;
        /// <summary>
        /// Here state authority means only that this runner is the host. In Fusion it follows the
        /// object's assigned state authority, which need not be the server.
        /// </summary>
        public bool HasStateAuthority => Runner && Runner.IsServer;
    }

    public interface INetworkRunnerCallbacks {
        void Fusion_INetworkRunnerCallbacks_OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data);
    }

    public class NetworkEvents : MonoBehaviour, INetworkRunnerCallbacks {
        public UnityEvent<NetworkRunner, PlayerRef, ReliableKey, ArraySegment<byte>> OnReliableData { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fusion_INetworkRunnerCallbacks_OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data) =>
            OnReliableData?.Invoke(runner, player, key, data);
    }

    public sealed class NetworkConfiguration {
        [Flags]
        public enum ReliableDataTransfers { ClientToServer = 1 }
        public ReliableDataTransfers ReliableDataTransferModes;
    }

    public sealed class NetworkProjectConfig {
        public readonly NetworkConfiguration Network = new();
    }

    public class NetworkRunner : MonoBehaviour {
        // A frame: kind, four ints, length and bytes.
        private const byte Join = 0, Welcome = 1, Save = 2, Data = 3;
        private sealed record Peer(TcpClient Tcp, PlayerRef Player) {
            public readonly BinaryWriter Out = new(Tcp.GetStream());
        }
        private readonly ConcurrentQueue<(Peer From, byte Kind, int[] Ints, byte[] Bytes)> inbox = new();
        private readonly List<Peer> peers = [];
        private readonly List<INetworkRunnerCallbacks> callbacks = [];
        private TcpListener listener;
        private (int, int) sent;
        public NetworkProjectConfig Config { get; } = new();
        public bool IsRunning { get; private set; }
        public bool IsServer { get; private set; }
        public PlayerRef LocalPlayer { get; private set; }
        public Il2CppSystem.Collections.Generic.IEnumerable<PlayerRef> ActivePlayers => new(peers.Select(p => p.Player).Prepend(LocalPlayer).ToArray());

        /// <summary>
        /// Takes a flag and a port and connects over loopback before returning. Fusion's StartGame
        /// instead takes StartGameArgs and returns a task that completes later.
        /// </summary>
        public void StartGame(bool host, int port) {
            IsServer = host;
            IsRunning = true;
            if (host) {
                LocalPlayer = new(1);
                listener = new(IPAddress.Loopback, port);
                listener.Start();
                new Thread(() => {
                    try {
                        for (var id = 2; ; id++) Listen(new(listener.AcceptTcpClient(), new(id)), true);
                    } catch (Exception) { }
                }) { IsBackground = true }.Start();
            } else {
                var tcp = new TcpClient();
                tcp.Connect(IPAddress.Loopback, port);
                peers.Add(new(tcp, new(1)));
                Listen(peers[0], false);
            }
        }

        private void Listen(Peer peer, bool joined) {
            if (joined) inbox.Enqueue((peer, Join, null, null));
            new Thread(() => {
                var r = new BinaryReader(peer.Tcp.GetStream());
                try {
                    while (true) inbox.Enqueue((peer, r.ReadByte(), [r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()], r.ReadBytes(r.ReadInt32())));
                } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        private void Write(Peer peer, byte kind, int[] ints, byte[] bytes) {
            try {
                peer.Out.Write(kind);
                foreach (var i in ints) peer.Out.Write(i);
                peer.Out.Write(bytes.Length);
                peer.Out.Write(bytes);
                peer.Out.Flush();
            } catch (IOException) { peers.Remove(peer); }
        }

        public void Poll() {
            var save = SaveManager.Instance;
            // The host pushes SaveManager money and refreshes to every peer whenever the pair
            // changes. Fusion itself knows nothing of the game's classes.
            if (IsServer && save && sent != (save.money, save.refreshes)) {
                sent = (save.money, save.refreshes);
                foreach (var p in peers.ToArray()) Write(p, Save, [save.money, save.refreshes, 0, 0], []);
            }
            while (IsRunning && inbox.TryDequeue(out var m)) {
                if (m.Kind == Join) {
                    peers.Add(m.From);
                    Write(m.From, Welcome, [m.From.Player.PlayerId, 0, 0, 0], []);
                    sent = default;
                } else if (m.Kind == Welcome) LocalPlayer = new(m.Ints[0]);
                else if (m.Kind == Save && save) (save.money, save.refreshes) = (m.Ints[0], m.Ints[1]);
                else if (m.Kind == Data && (!IsServer || Config.Network.ReliableDataTransferModes.HasFlag(NetworkConfiguration.ReliableDataTransfers.ClientToServer))) {
                    foreach (var c in callbacks.ToArray()) c.Fusion_INetworkRunnerCallbacks_OnReliableDataReceived(this, m.From.Player, new(m.Ints[0], m.Ints[1], m.Ints[2], m.Ints[3]), m.Bytes);
                }
            }
        }

        public void AddCallbacks(INetworkRunnerCallbacks callback) => callbacks.Add(callback);
        public void RemoveCallbacks(INetworkRunnerCallbacks callback) => callbacks.Remove(callback);

        public void SendReliableDataToPlayer(PlayerRef player, ReliableKey key, byte[] data) {
            foreach (var p in peers.Where(p => p.Player == player).ToArray()) Write(p, Data, [key.A, key.B, key.C, key.D], data);
        }

        public void SendReliableDataToServer(ReliableKey key, byte[] data) => Write(peers[0], Data, [key.A, key.B, key.C, key.D], data);

        public void Shutdown() {
            IsRunning = false;
            listener?.Stop();
            peers.ForEach(p => p.Tcp.Close());
            peers.Clear();
        }
    }
}

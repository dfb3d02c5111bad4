/*
 * Keeps a raid database, live telemetry and admin raid commands in step between a server and its
 * clients over routed RPCs. RegisterRpcs must run once per session before any Send or Push method,
 * and ResetRegistration lets it run again for the next session. Clients send admin requests
 * (database pushes, raid triggers, stops, .cfg imports) to the server peer. The server checks that
 * the sender is an admin, acts through RaidManager or RandEventSystem, then gzips the serialized
 * database and broadcasts it. When the local instance is itself the server, each Send or Push
 * method acts directly instead of routing, and TickNetworkLoops also broadcasts telemetry from the
 * server every two seconds.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using RaidMaster.Models;
using UnityEngine;

namespace RaidMaster.Core
{
    /// <summary>Client ↔ server database sync, telemetry and admin raid triggers.</summary>
    public static class RaidNetworkSync
    {
        /// <summary>
        /// Routed RPCs are matched by these name strings, so server and clients must register the
        /// same ones; RegisterRpcs binds each one to a handler below.
        /// </summary>
        private const string RpcSyncDatabase = "RaidMaster_SyncDatabase";
        private const string RpcAdminPushDatabase = "RaidMaster_AdminPushDatabase";
        private const string RpcAdminTriggerRaid = "RaidMaster_AdminTriggerRaid";
        private const string RpcAdminStopRaid = "RaidMaster_AdminStopRaid";
        private const string RpcAdminStatus = "RaidMaster_AdminStatus";
        private const string RpcTelemetry = "RaidMaster_Telemetry";
        private const string RpcNarrativeOverride = "RaidMaster_NarrativeOverride";
        private const string RpcRequestImport = "RaidMaster_RequestImport";

        /// <summary>
        /// Set true on the server at registration; on a client it holds whatever the server last
        /// reported through OnClientReceiveAdminStatus, and is false until then.
        /// </summary>
        public static bool LocalIsAdmin { get; private set; } = false;
        /// <summary>
        /// On the server this is replaced by each telemetry build; on a client, by each telemetry
        /// message that parses. It starts as an empty instance rather than null.
        /// </summary>
        public static LiveTelemetry LatestTelemetry { get; private set; } = new LiveTelemetry();

        private static bool _registered = false;
        /// <summary>
        /// Both timers add up frame deltas and reset to zero when they fire, so any overshoot past
        /// the threshold is dropped rather than carried over.
        /// </summary>
        private static float _telemetryTimer = 0.0f;
        private static float _playerDataSyncTimer = 0.0f;

        public static void RegisterRpcs()
        {
            // The flag makes repeated calls do nothing; if the RPC system does not exist yet,
            // nothing is registered and a later call can try again.
            if (_registered || ZRoutedRpc.instance == null)
            {
                return;
            }

            _registered = true;

            ZRoutedRpc.instance.Register<ZPackage>(RpcSyncDatabase, OnReceiveDatabaseFromServer);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAdminPushDatabase, OnServerReceiveAdminPush);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAdminTriggerRaid, OnServerReceiveTriggerRequest);
            ZRoutedRpc.instance.Register(RpcAdminStopRaid, OnServerReceiveStopRequest);
            ZRoutedRpc.instance.Register<bool>(RpcAdminStatus, OnClientReceiveAdminStatus);
            ZRoutedRpc.instance.Register<string>(RpcTelemetry, OnClientReceiveTelemetry);
            ZRoutedRpc.instance.Register<string>(RpcNarrativeOverride, OnClientReceiveNarrativeOverride);
            ZRoutedRpc.instance.Register(RpcRequestImport, OnServerReceiveImportRequest);

            // The server is the authority, so it counts itself as admin without waiting for the
            // status RPC that clients receive.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                LocalIsAdmin = true;
            }
        }

        /// <summary>
        /// Clears the guard so RegisterRpcs registers again on the next RPC instance, and drops
        /// admin status until that session confirms it again.
        /// </summary>
        public static void ResetRegistration()
        {
            _registered = false;
            LocalIsAdmin = false;
        }

        public static void TickNetworkLoops(float dt)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            // The timer keeps growing while there is no local player, so the write happens on the
            // first tick after one appears. With a dt of 0.7 the write fires at 3.5 seconds, and
            // the timer then restarts at zero.
            _playerDataSyncTimer += dt;
            if (_playerDataSyncTimer >= 3.0f && Player.m_localPlayer != null)
            {
                _playerDataSyncTimer = 0f;
                var p = Player.m_localPlayer;
                // Publishes the player's base value, biome and comma-joined unique keys through
                // server-synced player data under rm_ keys; an empty key list gives an empty
                // string.
                ZNet.instance.m_serverSyncedPlayerData["rm_base"] = p.GetBaseValue().ToString();
                ZNet.instance.m_serverSyncedPlayerData["rm_biome"] = p.GetCurrentBiome().ToString();
                ZNet.instance.m_serverSyncedPlayerData["rm_keys"] = string.Join(",", p.GetUniqueKeys());
            }

            // Server computes and broadcasts live telemetry every 2 seconds
            if (ZNet.instance.IsServer())
            {
                _telemetryTimer += dt;
                if (_telemetryTimer >= 2.0f)
                {
                    _telemetryTimer = 0f;
                    LiveTelemetry tel = RaidManager.BuildServerTelemetry();
                    // Stored locally too, because the client-side telemetry handler ignores
                    // messages when running on the server.
                    LatestTelemetry = tel;
                    string telJson = JsonUtility.ToJson(tel);
                    // Target 0 sends to all peers. The payload is plain JSON text, not a
                    // compressed package.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcTelemetry, telJson);
                }
            }
        }

        /// <summary>Call only on dedicated/listen server when a peer finishes joining.</summary>
        public static void SyncPeerOnJoin(ZNetPeer peer)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || peer == null)
            {
                return;
            }

            // Admin status is sent before the database, and both go only to the joining peer's
            // uid.
            bool peerIsAdmin = IsPeerAdmin(peer);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcAdminStatus, peerIsAdmin);

            // The whole database is serialized, gzipped and sent in one package.
            ZPackage pkg = BuildCompressedPackage(RaidManager.SerializeDatabase());
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcSyncDatabase, pkg);
        }

        public static void PushDatabaseLive()
        {
            if (ZNet.instance == null)
            {
                return;
            }

            // On the server the edit is already in RaidManager, so it is saved, applied to the
            // event system and broadcast, with no RPC to itself.
            if (ZNet.instance.IsServer())
            {
                RaidManager.SaveToDisk();
                RaidManager.ApplyToRandEventSystem();
                BroadcastDatabaseToAllClients();
                return;
            }

            // A client sends its whole local database. The server accepts it only from an admin,
            // saves it and rebroadcasts it to everyone, including this client.
            ZPackage pkg = BuildCompressedPackage(RaidManager.SerializeDatabase());
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.instance.GetServerPeerID(),
                RpcAdminPushDatabase,
                pkg);
        }

        public static void SendTriggerRaid(TriggerRaidRequest req)
        {
            if (ZNet.instance == null)
            {
                return;
            }

            if (ZNet.instance.IsServer())
            {
                // Passing the server's own peer ID as the sender keeps UseSenderPosition on the
                // explicit coordinates, because HandleTriggerRequestOnServer looks up a sender
                // peer only for non-server senders.
                HandleTriggerRequestOnServer(req, ZRoutedRpc.instance.GetServerPeerID());
                return;
            }

            ZPackage pkg = new ZPackage();
            // The request travels as JSON inside a package and is parsed with JsonUtility on the
            // server.
            pkg.Write(JsonUtility.ToJson(req));
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.instance.GetServerPeerID(),
                RpcAdminTriggerRaid,
                pkg);
        }

        public static void SendStopRaid()
        {
            if (ZNet.instance == null)
            {
                return;
            }

            if (ZNet.instance.IsServer())
            {
                if (RandEventSystem.instance != null)
                {
                    // Stopping a raid means resetting the current random event; nothing here
                    // targets a specific raid.
                    RandEventSystem.instance.ResetRandomEvent();
                }
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.instance.GetServerPeerID(),
                RpcAdminStopRaid);
        }

        public static void SendImportCfgRequest()
        {
            if (ZNet.instance == null)
            {
                return;
            }

            if (ZNet.instance.IsServer())
            {
                // The count is only logged. The refreshed database is then broadcast so clients
                // see the imported raids.
                int count = RaidManager.ImportCustomRaidsCfgFolder();
                Plugin.Log.LogInfo(string.Format("Imported {0} raids from {1}.", count, Plugin.ImportDir));
                BroadcastDatabaseToAllClients();
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.instance.GetServerPeerID(),
                RpcRequestImport);
        }

        public static void BroadcastNarrativeOverride(RaidDefinition tempDef)
        {
            // Only the server sends overrides. Clients build and apply the event, and the server
            // does not apply it through this path.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            string json = JsonUtility.ToJson(tempDef);
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcNarrativeOverride, json);
        }

        private static void BroadcastDatabaseToAllClients()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            ZPackage pkg = BuildCompressedPackage(RaidManager.SerializeDatabase());
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcSyncDatabase, pkg);
        }

        private static void OnReceiveDatabaseFromServer(long sender, ZPackage pkg)
        {
            // The server ignores this message because its own database is the source being synced.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                return;
            }

            // Decompression or parse failures are logged rather than thrown out of the RPC
            // handler.
            try
            {
                string json = ReadCompressedPackage(pkg);
                // saveToDisk false keeps the server's copy in memory on clients without writing it
                // to their disk.
                RaidManager.LoadFromJsonString(json, saveToDisk: false);
                Plugin.Log.LogInfo("Synced live RaidMaster database from server.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format("Failed to unpack server RaidMaster database: {0}", ex));
            }
        }

        private static void OnServerReceiveAdminPush(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // A push from a non-admin is rejected with a warning before any data is read.
            if (!IsSenderAdmin(sender))
            {
                Plugin.Log.LogWarning(string.Format("Rejected RaidMaster database push from non-admin peer {0}.", sender));
                return;
            }

            try
            {
                string json = ReadCompressedPackage(pkg);
                // The pushed database replaces the server's copy and is saved, then rebroadcast so
                // every client, including the sender, ends up with it.
                RaidManager.LoadFromJsonString(json, saveToDisk: true);
                BroadcastDatabaseToAllClients();
                Plugin.Log.LogInfo(string.Format("Admin peer {0} pushed live RaidMaster update to all clients.", sender));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format("Failed to apply admin database push: {0}", ex));
            }
        }

        private static void OnServerReceiveTriggerRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (!IsSenderAdmin(sender))
            {
                Plugin.Log.LogWarning(string.Format("Rejected raid trigger from non-admin peer {0}.", sender));
                return;
            }

            string jsonReq = pkg.ReadString();
            TriggerRaidRequest req = JsonUtility.FromJson<TriggerRaidRequest>(jsonReq);
            // A request that parses to null is dropped.
            if (req == null)
            {
                return;
            }

            HandleTriggerRequestOnServer(req, sender);
        }

        /// <summary>
        /// This method does not check admin status itself. Each caller shown is either the server
        /// or has already passed IsSenderAdmin.
        /// </summary>
        private static void HandleTriggerRequestOnServer(TriggerRaidRequest req, long sender)
        {
            // The explicit coordinates are the fallback for every branch below that finds no
            // better position.
            Vector3 targetPos = new Vector3(req.PosX, req.PosY, req.PosZ);

            // A named target takes effect when UseSenderPosition is false. The server's own player
            // is checked first, then connected peers, both by case-insensitive name; if nobody
            // matches, the explicit coordinates stay.
            if (!req.UseSenderPosition && !string.IsNullOrEmpty(req.TargetPlayerName))
            {
                if (Player.m_localPlayer != null &&
                    Player.m_localPlayer.GetPlayerName().Equals(req.TargetPlayerName, StringComparison.OrdinalIgnoreCase))
                {
                    targetPos = Player.m_localPlayer.transform.position;
                }
                else
                {
                    ZNetPeer target = ZNet.instance.GetPeers().FirstOrDefault(p =>
                        p != null && p.m_playerName.Equals(req.TargetPlayerName, StringComparison.OrdinalIgnoreCase));
                    if (target != null)
                    {
                        targetPos = target.m_refPos;
                    }
                }
            }
            else if (req.UseSenderPosition && sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                ZNetPeer adminPeer = ZNet.instance.GetPeer(sender);
                if (adminPeer != null)
                {
                    targetPos = adminPeer.m_refPos;
                }
            }

            // RandEventSystem.instance is passed as it is, so ExecuteRaidOnServer receives null if
            // no event system exists.
            RaidManager.ExecuteRaidOnServer(RandEventSystem.instance, req.RaidName, targetPos, req);
        }

        private static void OnServerReceiveStopRequest(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // Non-admin stop and import requests are dropped without a log line, while rejected
            // pushes and triggers log a warning.
            if (!IsSenderAdmin(sender))
            {
                return;
            }

            if (RandEventSystem.instance != null)
            {
                RandEventSystem.instance.ResetRandomEvent();
            }
            Plugin.Log.LogInfo(string.Format("Admin peer {0} force-stopped the active raid.", sender));
        }

        private static void OnServerReceiveImportRequest(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (!IsSenderAdmin(sender))
            {
                return;
            }

            int count = RaidManager.ImportCustomRaidsCfgFolder();
            Plugin.Log.LogInfo(string.Format("Admin peer {0} triggered CustomRaids .cfg import ({1} raids imported).", sender, count));
            BroadcastDatabaseToAllClients();
        }

        private static void OnClientReceiveAdminStatus(long sender, bool isAdmin)
        {
            // The flag follows the server's answer, so a false reply also clears admin status.
            LocalIsAdmin = isAdmin;
            if (isAdmin)
            {
                Plugin.Log.LogInfo("Server verified RaidMaster Admin privileges.");
            }
        }

        private static void OnClientReceiveTelemetry(long sender, string json)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                return;
            }
            LiveTelemetry tel = JsonUtility.FromJson<LiveTelemetry>(json);
            // A null parse result leaves the previous snapshot in place.
            if (tel != null)
            {
                LatestTelemetry = tel;
            }
        }

        private static void OnClientReceiveNarrativeOverride(long sender, string json)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                return;
            }
            RaidDefinition tempDef = JsonUtility.FromJson<RaidDefinition>(json);
            if (tempDef != null)
            {
                // The count of waves skipped for missing prefabs is not used here.
                int skippedWaves = 0;
                // The definition is rebuilt into a RandomEvent locally and applied as a temporary
                // override instead of entering the stored database.
                RandomEvent tempEvt = RaidManager.BuildRandomEvent(tempDef, ref skippedWaves);
                RaidManager.ApplyTemporaryOverrideEvent(tempEvt);
            }
        }

        private static bool IsSenderAdmin(long sender)
        {
            if (ZNet.instance == null)
            {
                return false;
            }

            // Requests carrying the server's own peer ID count as admin, which covers the server
            // running these paths for itself.
            if (sender == ZRoutedRpc.instance.GetServerPeerID())
            {
                return true;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return IsPeerAdmin(peer);
        }

        private static bool IsPeerAdmin(ZNetPeer peer)
        {
            // A peer without a socket has no host name to check, so it counts as non-admin.
            if (peer == null || peer.m_socket == null || ZNet.instance == null)
            {
                return false;
            }

            // Admin status is keyed by the socket's host name. It is checked first with
            // ZNet.IsAdmin, then directly against m_adminList.
            string host = peer.m_socket.GetHostName();
            if (ZNet.instance.IsAdmin(host))
            {
                return true;
            }

            return ZNet.instance.m_adminList != null && ZNet.instance.m_adminList.Contains(host);
        }

        private static ZPackage BuildCompressedPackage(string text)
        {
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(text);
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the gzip stream is disposed.
                // Disposing the gzip stream flushes the compressed tail, so ToArray must come
                // after this block.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, leaveOpen: true))
                {
                    gz.Write(raw, 0, raw.Length);
                }

                ZPackage pkg = new ZPackage();
                // The compressed bytes are written as one byte array, which ReadCompressedPackage
                // reads back with ReadByteArray.
                pkg.Write(ms.ToArray());
                return pkg;
            }
        }

        private static string ReadCompressedPackage(ZPackage pkg)
        {
            // Reverses BuildCompressedPackage: read the byte array, fully gunzip it, then decode
            // it as UTF-8. Data that is not gzip throws, and both callers catch and log the
            // exception.
            byte[] compressed = pkg.ReadByteArray();
            using (MemoryStream input = new MemoryStream(compressed))
            using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gz.CopyTo(output);
                return System.Text.Encoding.UTF8.GetString(output.ToArray());
            }
        }
    }
}

// Stand-in for the device's native side on Platform.Other (a device is not rebuilt). NComm hands
// it every command, as WSA's WSAStub is handed them, and it answers through NCommInterface.
// Ads load and show, then close; the store answers unpaid; one local player is signed in to game
// services, whose cloud saves, achievements and scores are kept per player in files under the
// data folder. Everything else is printed and answered plainly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using NativeComm;
using NativeComm.components;
using NativeComm.util;
using UnityEngine;
using static NativeComm.NComm;

namespace Device
{
    public class DeviceStub
    {
        const int LOGIN_USER_INITIATED = 2;

        /// <summary>Set by tests only: what game services report at the next start.</summary>
        public static bool gameServicesAvailable = true;
        public static bool playerSignedIn = true;

        const string PLAYER_ID = "local";
        const string PLAYER_NAME = "Local Player";

        readonly NCommInterface comm;
        bool signedIn = playerSignedIn;
        int saveSession;

        public DeviceStub(NCommInterface comm)
        {
            this.comm = comm;
        }

        void reply(int component, int command, int reqId, int arg1, int arg2, Dictionary<string, object> data = null)
        {
            comm.onNativeMessage(component, command, reqId, arg1, arg2, data);
        }

        static void print(string s)
        {
            Console.WriteLine("[device] " + s);
        }

        public void onHandleCommand(int component, int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
        {
            switch (component)
            {
                case GAMELIB: gameLib(command, reqId, arg1, arg2, data); break;
                case ADS: ads(command, reqId); break;
                case STORE: store(command, reqId, data); break;
                case MISC: misc(command, reqId, arg1, arg2, data); break;
                case SOCIAL: print("share: " + data["ti"]); break;
                case NETWORK:
                    print("network discovery is not available");
                    // Requests 1, 2 and 4 expect replies 1, 2 and 3.
                    if (reqId > 0) reply(NETWORK, command == 4 ? 3 : command, reqId, 0, 0);
                    break;
            }
        }

        void ads(int command, int reqId)
        {
            switch (command)
            {
                case 1: print("banner shown"); break;
                case 2: print("banner hidden"); break;
                case 3: reply(ADS, 1, 0, 1, 0); break;
                case 4:
                    print("interstitial shown");
                    reply(ADS, 2, 0, 1, 0);
                    ThreadBehaviour.waitForSeconds(1, () => { print("interstitial closed"); reply(ADS, 2, 0, 0, 0); });
                    break;
                case 5: reply(ADS, 3, 0, 1, 0); break;
                case 6:
                    print("reward ad shown");
                    reply(ADS, 4, 0, 1, 0);
                    ThreadBehaviour.waitForSeconds(1, () => { print("reward ad closed, completed"); reply(ADS, 4, 0, 0, 1); });
                    break;
                case 7: reply(ADS, 5, reqId, 1, 0); break;
            }
        }

        /// <summary>Billing is not rebuilt: nothing can be bought, every payment fails.</summary>
        void store(int command, int reqId, Dictionary<string, object> data)
        {
            switch (command)
            {
                case 1: print("store page opened"); break;
                case 4: reply(STORE, 3, reqId, 0, 0); break;
                case 5:
                    print("payment failed: " + data["p"]);
                    var tr = new Dictionary<string, object> { { "s", 2 }, { "i", data["p"] } };
                    reply(STORE, 2, 0, 0, 0, new Dictionary<string, object> { { "a", new List<object> { tr } } });
                    break;
                case 7: reply(STORE, 4, reqId, 1, 0); break;
                case 8: reply(STORE, 5, reqId, 1, 0); break;
                case 9: reply(STORE, 6, reqId, 0, 0); break;
            }
        }

        void misc(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
        {
            switch (command)
            {
                case 1: reply(MISC, 1, reqId, 0, 0); break;
                case 2:
                    print("alert: " + data["t"] + ": " + data["m"]);
                    reply(MISC, 3, reqId, 1, 0);
                    break;
                case 3: reply(MISC, 4, reqId, 0, 0); break;
                case 4: reply(MISC, 5, reqId, 0, 0); break;
                case 5: print("toast: " + data["t"]); break;
                case 6: reply(MISC, 6, reqId, 0, 0, new Dictionary<string, object> { { "v", packageVersion() } }); break;
                case 7: print("open url: " + data["u"]); break;
                case 8: print("notification in " + arg1 + " s: " + data["t"]); break;
                case 9: print("notifications stopped"); break;
                case 10: reply(MISC, 7, reqId, arg1, 0, assetData((string)data["n"], arg1 == 1)); break;
                case 11: reply(MISC, 8, reqId, 0, 0, new Dictionary<string, object> { { "e", "On-demand assets are not available" } }); break;
                case 13:
                    // Facebook is reported unavailable: every login and request fails.
                    var fbError = new Dictionary<string, object> { { "e", "Facebook is not available" } };
                    if (arg1 == 2 || arg1 == 3) reply(MISC, 9, 0, 2, 0, fbError);
                    else if (reqId > 0) reply(MISC, 9, reqId, arg1, 0, fbError);
                    break;
                case 14: reply(MISC, 10, reqId, 1, 0); break;
                case 15: print("rate"); break;
                case 16: print("vibrate " + arg1 + " ms"); break;
                case 17: reply(MISC, 11, reqId, 0, 0); break;
                case 18: print("notification permission asked"); break;
            }
        }

        static string packageVersion()
        {
            return typeof(DeviceStub).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
        }

        static Dictionary<string, object> assetData(string name, bool isText)
        {
            string path = Path.Combine(Application.streamingAssetsPath, name);
            if (!File.Exists(path)) return null;
            object d = isText ? (object)File.ReadAllText(path) : Convert.ToBase64String(File.ReadAllBytes(path));
            return new Dictionary<string, object> { { "d", d } };
        }

        // Game services: one local player, kept in files under the data folder

        void gameLib(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
        {
            switch (command)
            {
                case 1: reply(GAMELIB, 1, reqId, gameServicesAvailable ? 1 : 0, 0); break;
                case 2: reply(GAMELIB, 2, reqId, gameServicesAvailable ? 1 : 0, 0); break;
                case 3: loginStatus(0); break;
                case 4:
                    signedIn = true;
                    loginStatus(LOGIN_USER_INITIATED);
                    break;
                case 5:
                    signedIn = false;
                    loginStatus(LOGIN_USER_INITIATED);
                    break;
                case 6: print("user profile: " + data["i"]); break;
                case 7: print("event: " + data["n"]); break;
                case 8: print("presence: " + data["p"]); break;
                case 9:
                case 10: reply(GAMELIB, 4, reqId, 1, 0, new Dictionary<string, object> { { "l", achievementList() } }); break;
                case 12:
                    print("achievements shown");
                    if (reqId > 0) reply(GAMELIB, 6, reqId, 1, 0);
                    break;
                case 13:
                    var achievements = read("achievements");
                    string id = (string)data["i"];
                    if (!achievements.TryGetValue(id, out var old) || Convert.ToInt32(old) < arg1) achievements[id] = arg1;
                    write("achievements", achievements);
                    reply(GAMELIB, 7, reqId, 1, 0);
                    break;
                case 14: print("leaderboard shown: " + data["l"]); break;
                case 15:
                    var scores = read("scores");
                    string lb = (string)data["l"];
                    if (!scores.TryGetValue(lb, out var best) || Convert.ToInt64(best) < arg1) scores[lb] = (long)arg1;
                    write("scores", scores);
                    break;
                case 16:
                    var mine = localScore((string)data["l"]);
                    reply(GAMELIB, 8, reqId, mine != null ? 1 : 0, 0, mine);
                    break;
                case 17:
                    // Only the local player has scores here.
                    var all = new List<object>();
                    var own = localScore((string)data["l"]);
                    if (own != null) all.Add(own);
                    var page = all.GetRange(Math.Min(arg1, all.Count), Math.Max(0, Math.Min(arg2, all.Count - arg1)));
                    reply(GAMELIB, 9, reqId, 1, arg1 + arg2 < all.Count ? 1 : 0, new Dictionary<string, object> { { "l", page } });
                    break;
                case 18: loadSave((string)data["n"], (string)data["u"]); break;
                case 19: storeSave(reqId, arg1 == 1, arg2, data); break;
            }
        }

        Dictionary<string, object> player()
        {
            return new Dictionary<string, object> { { "i", PLAYER_ID }, { "n", PLAYER_NAME } };
        }

        void loginStatus(int flags)
        {
            var d = new Dictionary<string, object> { { "u", player() } };
            reply(GAMELIB, 3, 0, !gameServicesAvailable ? GameLib.LOGIN_STATUS_ERROR : signedIn ? GameLib.LOGIN_STATUS_SIGNED : GameLib.LOGIN_STATUS_NOT_SIGNED, flags, d);
        }

        List<object> achievementList()
        {
            var list = new List<object>();
            foreach (var kv in read("achievements"))
                list.Add(new Dictionary<string, object> { { "i", kv.Key }, { "p", Convert.ToInt64(kv.Value) }, { "n", kv.Key } });
            return list;
        }

        Dictionary<string, object> localScore(string leaderboard)
        {
            if (!read("scores").TryGetValue(leaderboard, out var s)) return null;
            return new Dictionary<string, object> { { "s", Convert.ToInt64(s) }, { "r", 1L }, { "u", PLAYER_NAME }, { "i", PLAYER_ID } };
        }

        /// <summary>
        /// Each load opens a new session index on the save; a later save made from an older one
        /// comes back as a conflict carrying the stored data, unless it resolves.
        /// </summary>
        void loadSave(string name, string userId)
        {
            var save = read("save-" + name);
            int index = save.TryGetValue("i", out var i) ? Convert.ToInt32(i) + 1 : 1;
            save["i"] = index;
            write("save-" + name, save);
            save.TryGetValue("d", out var sData);
            reply(GAMELIB, 10, 0, 1, index, new Dictionary<string, object> { { "n", name }, { "u", userId }, { "d", sData } });
        }

        void storeSave(int reqId, bool resolve, int index, Dictionary<string, object> data)
        {
            string name = (string)data["n"];
            var save = read("save-" + name);
            int stored = save.TryGetValue("i", out var i) ? Convert.ToInt32(i) : 0;
            if (!resolve && index < stored)
            {
                reply(GAMELIB, 11, 0, 0, 0, new Dictionary<string, object> { { "n", name }, { "u", data["u"] }, { "l", new List<object> { save["d"] } } });
                reply(GAMELIB, 12, reqId, 0, 0);
                return;
            }
            save["i"] = Math.Max(stored, index);
            save["d"] = data["d"];
            write("save-" + name, save);
            reply(GAMELIB, 12, reqId, 1, 0);
        }

        static string file(string what)
        {
            string dir = Path.Combine(Application.persistentDataPath, "device", PLAYER_ID);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, what + ".json");
        }

        static Dictionary<string, object> read(string what)
        {
            string f = file(what);
            return File.Exists(f) ? (Dictionary<string, object>)fastJSON.JSON.Instance.Parse(File.ReadAllText(f)) : new Dictionary<string, object>();
        }

        static void write(string what, Dictionary<string, object> d)
        {
            File.WriteAllText(file(what), JsonSerializer.Serialize(d));
        }
    }
}

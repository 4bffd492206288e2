/*
 * Advertises and discovers services on the local network through the native side. Starting a
 * service or discovery registers a one-shot result callback by request id, and handleCommand
 * delivers the result. A failed start triggers the matching stop before the caller is told.
 * Discovery results arrive as unsolicited events routed to a single stored listener, which
 * startDiscovery sets and stopDiscovery clears.
 */
using System;
using System.Collections.Generic;
using NativeComm.components.network;

namespace NativeComm.components
{
    public class Network : BaseComp
    {
        // requests
        private const int IS_AVAILABLE = 1;
        private const int START_SERVICE = 2;
        private const int STOP_SERVICE = 3;
        private const int START_DISCOVERY = 4;
        private const int STOP_DISCOVERY = 5;

        // responses
        private const int R_IS_AVAILABLE = 1;
        private const int R_START_SERVICE = 2;
        private const int R_START_DISCOVERY = 3;

        // events
        private const int R_ON_DISCOVERY_SERVICE_DATA = 4;


        // members
        private Action<DiscoveryServiceInfo> onServiceDiscoveryCB;


        public Network(int commId, NComm nComm) : base(commId, nComm)
        {
        }


        /// <summary>
        /// The callback receives true when the reply's arg1 is 1.
        /// </summary>
        public void isAvailable(Action<bool> cb)
        {
            int reqId = addCallbacks(cb);
            send(IS_AVAILABLE, reqId, 0, 0, null);
        }

        /// <summary>
        /// All parameters go in the dictionary; success receives the start result.
        /// </summary>
        public void startService(string type, int port, string name, int gameId, Action<bool> success)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["t"] = type;
            data["p"] = port;
            data["n"] = name;
            data["g"] = gameId;

            int reqId = addCallbacks(success);
            send(START_SERVICE, reqId, data);
        }

        public void stopService()
        {
            send(STOP_SERVICE, 0);
        }

        /// <summary>
        /// The listener is stored before sending so early events can reach it. A second call
        /// replaces the previous listener.
        /// </summary>
        public void startDiscovery(string type, Action<bool> success, Action<DiscoveryServiceInfo> onServiceDiscoveryCB)
        {
            this.onServiceDiscoveryCB = onServiceDiscoveryCB;
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["t"] = type;

            int reqId = addCallbacks(success);
            send(START_DISCOVERY, reqId, data);
        }

        /// <summary>
        /// Clearing the listener first means any discovery events that still arrive are dropped in
        /// handleCommand.
        /// </summary>
        public void stopDiscovery()
        {
            onServiceDiscoveryCB = null;
            send(STOP_DISCOVERY, 0);
        }


        public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
        {
            switch (command) {
                case R_IS_AVAILABLE: {
                    bool state = (arg1 == 1);
                    Action<bool> callback = getCallback<Action<bool>>(reqId);
                    callback(state);
                    break;
                }
                // On failure, stopService is sent before the caller's callback runs; the same
                // applies to discovery below.
                case R_START_SERVICE: {
                    bool status = (arg1 == 1);
                    if (!status) {
                        stopService();
                    }
                    Action<bool> callback = getCallback<Action<bool>>(reqId);
                    callback(status);
                    break;
                }
                case R_START_DISCOVERY: {
                    bool status = (arg1 == 1);
                    if (!status) {
                        stopDiscovery();
                    }
                    Action<bool> callback = getCallback<Action<bool>>(reqId);
                    callback(status);
                    break;
                }
                // Events are ignored with no listener. An arg1 of 10 is passed on as a null info.
                // Otherwise arg1 equal to 1 gives the status, and the "n" and "a" strings plus
                // arg2 build the info.
                case R_ON_DISCOVERY_SERVICE_DATA: {
                    if (onServiceDiscoveryCB == null) {
                        break;
                    }
                    else if (arg1 == 10) {
                        onServiceDiscoveryCB(null);
                        break;
                    }
                    bool status = (arg1 == 1);
                    DiscoveryServiceInfo info = new DiscoveryServiceInfo(status, (string)data["n"], (string)data["a"], arg2);
                    onServiceDiscoveryCB(info);
                    break;
                }
            }
        }
    }
}

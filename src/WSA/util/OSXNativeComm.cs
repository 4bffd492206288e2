/*
 * Empty hooks for a desktop bridge: the listener callback is never stored or called, and commands
 * are discarded.
 */
using System;
using System.Collections.Generic;
using WSA;

namespace WSA.util {
    public class OSXNativeComm {
        static public void initOSXListener(Action<Dictionary<string, object>> messageCB) {
        }
        
        static public void sendOSXCommand(int component, int command, int reqId, int arg1, int arg2, string data) {
        }
    }
}

/*
 * Sends nothing: the command method ignores all its arguments.
 */
using WSA;

namespace WSA.util {
    public class TizenNativeComm {
        
        static public void sendTizenCommand(int component, int command, int reqId, int arg1, int arg2, string data) {
        }
    }
}

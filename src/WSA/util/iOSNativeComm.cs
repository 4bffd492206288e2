/*
 * Sends nothing: every argument to the command method is ignored.
 */
using WSA;

namespace WSA.util {
    public class iOSNativeComm {
        
        static public void sendiOSCommand(int component, int command, int reqId, int arg1, int arg2, string data) {
        }
    }
}

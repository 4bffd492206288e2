/*
 * A platform bridge that does nothing: the constructor, command handler and update hook ignore
 * their input, and the static queries report a touch-capable phone that is not a console.
 */
using System;
using WSA.util;
using System.Collections.Generic;

namespace WSA {
    public class WSAStub {
	    public WSAStub(Object commInt) {
	    }

	    public void onHandleCommand(int component, int command, int reqId, int arg1, int arg2, Dictionary<string, object> data) {
	    }

	    public void onUpdate() {
	    }
	    
	    public static bool isRunningOnPhone() {
		    return true;
	    }
	
	    public static bool isTouchCapable() {
	        return true;
	    }
	    
	    public static bool isConsole() {
	        return false;
	    }
    }

} 

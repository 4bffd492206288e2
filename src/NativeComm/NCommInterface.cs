namespace NativeComm
{

	/// <summary>
	/// Callback listener responsible for receiving new messages from native side
	/// </summary>
	public interface NCommInterface {

		/// <summary>
		/// This receives a message from the native side. data holds the parsed payload as a
		/// string-keyed dictionary.
		/// </summary>
		void onNativeMessage(int component, int command, int reqId, int arg1, int arg2, System.Collections.Generic.Dictionary<string,object> data);
	}

}

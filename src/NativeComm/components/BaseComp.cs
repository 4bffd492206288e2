/*
 * Base for components that talk to native code over one channel. Each instance tags its outgoing
 * commands with its commId. It keeps callbacks keyed by request id so that a reply's reqId can be
 * matched to the request that produced it.
 */
using NativeComm.core;
using System;
using System.Collections.Generic;

namespace NativeComm.components{

public abstract class BaseComp
{
	public const int OK = 1;
	public const int ERROR = 2;

	// Indices into the callbacks stored by addCallbacks(onSuccess, onError).
	protected const int CB_SUCCESS = 0;
	protected const int CB_ERROR = 1;

	private NComm nComm;
	private readonly int commId;

	private int requestCount;
	private Dictionary<int, object[]> callbacks;

	public BaseComp(int commId, NComm nComm){
		this.commId = commId;
		this.nComm = nComm;
		this.callbacks = new Dictionary<int, object[]>();
	}

	/// <summary>
	/// The value must be a boxed int or a boxed long. A long outside the int range throws
	/// OverflowException, and any other boxed type fails the unboxing cast.
	/// </summary>
	public static int getIntKey(Dictionary<string, object> data, string key){
		if(data[key] is int){
			return (int) data[key];
		}else{
			return Convert.ToInt32((long) data[key]);
		}
	}

	public virtual void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data){
	}

	/// <summary>
	/// Ids start at 1 and grow by one per call, while the send overloads without a reqId pass 0.
	/// </summary>
	protected int addCallbacks(params object[] values){
		requestCount++;
		callbacks.Add(requestCount, values);
		return requestCount;
	}
	
	/// <summary>
	/// Each entry is removed on lookup, so a reply can be matched only once. A second lookup for
	/// the same id throws KeyNotFoundException.
	/// </summary>
	private object[] getCallbacks(int reqId){
		object[] arr = callbacks[reqId];
		callbacks.Remove(reqId);
		return arr;
	}

	protected T getCallback<T>(int reqId, int index){
		return (T) getCallbacks(reqId)[index];
	}

	protected T getCallback<T>(int reqId){
		return getCallback<T>(reqId, CB_SUCCESS);
	}

	protected void send(int command){
		send(command, 0);
	}
	
	protected void send(int command, int reqId){
		send(command, reqId, 0, 0, null);
	}
	
	protected void send(int command, int reqId, Dictionary<string, object> data){
		send(command, reqId, 0, 0, data);
	}
	
	protected void send(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data){
		nComm.send(commId, command, reqId, arg1, arg2, data);
	}

}

}

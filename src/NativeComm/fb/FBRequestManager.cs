/*
 * Tracks app friend requests in a Storage2 dictionary stored under PREF_REQ_STORAGE, which maps
 * each request data string to the list of sender ids received for it. Incoming request lists and
 * completed-type strings are buffered until setOnRequestCB supplies the storage and callbacks, and
 * are then replayed. Requests that isReqCompletedCB reports as done are reported to a remote
 * service through serverReq. Active requests are saved without duplicate senders and forwarded to
 * the friend-request callback. setOnRequestCB must run before checkCompletedRequests or mergeData,
 * because both read storage through st.
 */
using NativeComm.core;
using NativeComm.storage2;
using System;
using System.Collections.Generic;
using UnityEngine;
using NativeComm.components;
using NativeComm.components.misc;

namespace NativeComm.fb{

public class FBRequestManager{

	public const string PREF_REQ_STORAGE = "rst";
	
	private const string REQUESTS_URL = "https://requests.example/fb_services/fb_requests.php";

	private readonly BaseCore core;
	private readonly Misc misc;
	
	private Action<FBRequestData> onFriendRequestCB;
	private Action<string[]> onRequestTypeCompleted;

	private List<FBRequestData> tmpReqData;
	private string tmpReqCompleted;

	private Func<string, bool> isReqCompletedCB;

	private Storage2 st;

	private Action<string> onReqTargetReachedGiveLocalPrice;

	public FBRequestManager(BaseCore core, Misc misc){
		this.core = core;
		this.misc = misc;
	}

	/// <summary>
	/// counts[0] counts replies received, counts[1] counts requests sent, and counts[2] becomes 1
	/// once any reply succeeds. Example: two completed keys get replies true, then false. After the
	/// second reply counts is {2,2,1}, so the target callback runs for the first key only and
	/// storage is committed. If both replies fail, nothing is committed.
	/// </summary>
	public void checkCompletedRequests(){
		if(isReqCompletedCB == null){
			return;
		}

		int[] counts = new int[3]{0, 0, 0};
		List<string> completedRequests = new List<string>();

		foreach(var reqData in getReqStorage()){
			if(isReqCompletedCB(reqData.Key)){
				counts[1]++;
				var users = (List<object>) reqData.Value;
				int usersLen = users.Count;
				string[] uArr = new string[usersLen];
				for (int i = 0; i < usersLen; i++) {
					uArr[i] = (string) users[i];
				}

				completeRequestForUsers(reqData.Key, string.Join(",", uArr), (bool state) => {
					counts[0]++;
					if(state){
						completedRequests.Add(reqData.Key);
						counts[2] = 1;
						// Drops the whole key from storage once the server confirms completion.
						this.getReqStorage().Remove(reqData.Key);
					}

					if(counts[0] == counts[1] && counts[2] == 1){
						foreach(var r in completedRequests){
							if(this.onReqTargetReachedGiveLocalPrice != null){
								this.onReqTargetReachedGiveLocalPrice(r);
							}
						}

						this.st.commit();
					}
				});
			}
		}
	}

	/// <summary>
	/// Keys already completed are skipped. Sender ids are added to storage without duplicates, but
	/// nothing is committed here.
	/// </summary>
	public void mergeData(Dictionary<string, object> newData){
		foreach(var data in newData){
			if(isReqCompletedCB == null || !isReqCompletedCB(data.Key)){
				var users = (List<object>) data.Value;
				foreach(var user in users){
					saveReqData(data.Key, (string) user);
				}
			}
		}
	}

	public void setOnRequestCB(Storage2 st, Action<FBRequestData> onFriendRequestCB, Action<string[]> onRequestTypeCompleted, Func<string, bool> isReqCompletedCB, Action<string> onReqTargetReachedGiveLocalPrice){
		this.st = st;
		this.onFriendRequestCB = onFriendRequestCB;
		this.onRequestTypeCompleted = onRequestTypeCompleted;
		this.isReqCompletedCB = isReqCompletedCB;
		this.onReqTargetReachedGiveLocalPrice = onReqTargetReachedGiveLocalPrice;

		// Replays data that arrived before the callbacks were registered.
		if(tmpReqData != null){
			handleRequestData(tmpReqData);	
		}

		if(tmpReqCompleted != null){
			handleRequestsCompleted(tmpReqCompleted);
		}
	}

	public void handleRequestData(List<FBRequestData> reqData){
		if(this.onFriendRequestCB != null){
			tmpReqData = null;
			parseRequestData(reqData);
		}else{
			tmpReqData = reqData;
		}
	}

	public void handleRequestsCompleted(string requestsCompleted){
		if(this.onRequestTypeCompleted != null){
			parseCompletedRequests(requestsCompleted);
			tmpReqCompleted = null;
		}else{
			tmpReqCompleted = requestsCompleted;
		}
	}

	/// <summary>
	/// Items without data are forwarded at once. The rest are grouped by data string into completed
	/// and active sets.
	/// </summary>
	private void parseRequestData(List<FBRequestData> reqData){
		Dictionary<string, List<FBRequestData>> completedReqs = new Dictionary<string, List<FBRequestData>>();
		Dictionary<string, List<FBRequestData>> activeReqs = new Dictionary<string, List<FBRequestData>>();

		foreach(var reqItem in reqData){
			if(reqItem.data == null){
				this.onFriendRequestCB(reqItem);
			}else{
				Dictionary<string, List<FBRequestData>> reqsArr;
				if(this.isReqCompletedCB(reqItem.data)){
					reqsArr = completedReqs;
				}else{
					reqsArr = activeReqs;
				}

				List<FBRequestData> reqItemArr;
				if(!reqsArr.TryGetValue(reqItem.data, out reqItemArr)){
					reqItemArr = new List<FBRequestData>();
					reqsArr[reqItem.data] = reqItemArr;
				}

				reqItemArr.Add(reqItem);
			}
		}

		if(completedReqs.Count > 0){
			//completed, ask server to reset
			foreach(var kv in completedReqs){
				int l = kv.Value.Count;
				string[] users = new string[l];
				for(int i = 0; i < l; i++){
					users[i] = kv.Value[i].fromId;
				}

				// The server result is ignored for requests that are already completed.
				completeRequestForUsers(kv.Key, string.Join(",", users), (bool state) => {
				});
			}
		}

		if(activeReqs.Count > 0){
			bool save = false;
			foreach(var reqArr in activeReqs){
				foreach(var req in reqArr.Value){
					if(saveReqData(reqArr.Key, req.fromId)){
						save = true;
					}
				}
			}

			// Storage is committed only when at least one new sender id was added.
			if(save){
				st.commit();
			}

			// Every active item is forwarded, including ones whose sender was already stored.
			foreach(var reqArr in activeReqs.Values){
				foreach(var req in reqArr){
					this.onFriendRequestCB(req);
				}
			}
		}
	}

	private void parseCompletedRequests(string requestsCompleted){
		// Example: "a,b" gives ["a","b"], and an empty string gives one empty element.
		onRequestTypeCompleted(requestsCompleted.Split(','));
	}

	private void completeRequestForUsers(string reqData, string users, Action<bool> cb){
		WWWForm form = new WWWForm();
		form.AddField("d", reqData);
		form.AddField("p", users);
		serverReq(form, cb);
	}

	/// <summary>
	/// Reports false when the user is not logged in or when the request dialog returns no request
	/// id. Otherwise it posts the chosen user ids and the required count to the service.
	/// </summary>
	public void requestFromFriends(string reqData, int requiredUsers, string requestSelfTitle, string reqText, Action<bool> cb){
		//choose friends in the app
		if(!this.misc.isFBLoggedIn(true, false)){
			cb(false);
			return;
		}

		this.misc.fbRequest(requestSelfTitle, Misc.FB_REQ_TYPE.NONE, reqText, null, Misc.FB_REQ_FILTER.NONE, null, reqData, (string requestId, List<string> users, string error) => {
			if(requestId != null){
				WWWForm form = new WWWForm();
				form.AddField("d", reqData);
				form.AddField("i", string.Join(",", users.ToArray()));
				form.AddField("c", requiredUsers);

				serverReq(form, cb);
			}else{
				cb(false);
			}
		});
	}

	private void serverReq(WWWForm form, Action<bool> cb){
		form.AddField("a", this.misc.getFBAppId());
		form.AddField("u", this.misc.getFBUserProfile().id);
		
		this.core.wwwRequest(REQUESTS_URL, form, (byte[] data, string error) => {
			// Success means there was no error and the response body is not empty.
			if(error == null && data.Length > 0){
				cb(true);
			}else{
				cb(false);
			}
		});
	}

	/// <summary>
	/// Returns false when fromId is already listed. Otherwise it appends to the stored list in
	/// place, and the caller must commit.
	/// </summary>
	private bool saveReqData(string reqData, string fromId){
		var reqDataArr = getReqUserIds(reqData);
		foreach(string uId in reqDataArr){
			if(uId == fromId){
				return false;
			}
		}

		reqDataArr.Add(fromId);
		return true;
	}

	/// <summary>
	/// A missing key gets an empty list inserted into storage, so even a lookup adds an entry.
	/// </summary>
	private List<object> getReqUserIds(string reqData){
		var reqStorage = this.getReqStorage();
		List<object> reqDataArr;
		object t;
		if(reqStorage.TryGetValue(reqData, out t)){
			reqDataArr = (List<object>) t;
		}else{
			reqDataArr = new List<object>();
			reqStorage[reqData] = reqDataArr;
		}

		return reqDataArr;
	}

	/// <summary>
	/// On first use, creates and stores an empty dictionary without committing it.
	/// </summary>
	private Dictionary<string, object> getReqStorage(){
		Dictionary<string, object> reqStorage = (Dictionary<string, object>) st.get(PREF_REQ_STORAGE, null);
		if(reqStorage == null){
			//there could be missing users data
			reqStorage = new Dictionary<string, object>();
			st.set(PREF_REQ_STORAGE, reqStorage);
		}
		return reqStorage;
	}

}

}

/*
 * Wraps a native ad bridge. Public calls send numeric commands through BaseComp.send, and
 * handleCommand takes the status replies, updating the cached loaded flags or invoking the
 * registered callbacks. Only replies set the flags to true, so showInterstitial and showReward
 * return false until a status reply has reported an ad as loaded.
 */
using NativeComm.core;
using System;
using System.Collections.Generic;

namespace NativeComm.components{

public class Ads : BaseComp
{
	private const int SHOW_ADS = 1;
	private const int HIDE_ADS = 2;
	private const int LOAD_INTERSTITIAL = 3;
	private const int SHOW_INTERSTITIAL = 4;
	private const int LOAD_REWARD = 5;
	private const int SHOW_REWARD = 6;
	private const int REWARD_ADS_AVAILABLE = 7;
	
	//status
	private const int R_INT_AD_STATUS = 1;
	private const int R_INT_AD_SHOW_STATUS = 2;
	private const int R_REWARD_AD_STATUS = 3;
	private const int R_REWARD_AD_SHOW_STATUS = 4;
	private const int R_REWARD_ADS_AVAILABLE = 5;
	
	/// <summary>
	/// Mirrors the last interstitial status reply and is cleared locally as soon as a show command
	/// is sent.
	/// </summary>
	private bool intAdLoaded;
	private bool rewardAdLoaded;

	private Action<bool> rewardAdLoadedCB, showCB;
	private Action<bool, bool> showRewardCB;
	
	public Ads(int commId, NComm nComm) : base(commId, nComm){
	}

	public void setRewardAdLoadedCB(Action<bool> cb){
		this.rewardAdLoadedCB = cb;
	}

	public void setIntAdShowCB(Action<bool> showCB){
		this.showCB = showCB;
	}

	public void setRewardAdShowCB(Action<bool, bool> showRewardCB){
		this.showRewardCB = showRewardCB;
	}

	public bool hasIntAd(){
		return intAdLoaded;
	}

	public bool hasRewardAd(){
		return rewardAdLoaded;
	}

	/// <summary>
	/// The callback is stored under a fresh request id and answered later by an
	/// R_REWARD_ADS_AVAILABLE reply that carries the same id.
	/// </summary>
	public void rewardAdsAvailable(Action<bool> cb){
		int reqId = addCallbacks(cb);
		send(REWARD_ADS_AVAILABLE, reqId);
	}
	
	public void showAds(){
		send(SHOW_ADS, 0);
	}
	
	public void hideAds(){
		send(HIDE_ADS, 0);
	}
	
	public void loadInterstitial(){
		send(LOAD_INTERSTITIAL, 0);
	}
	
	public void loadReward(){
		// When a reward ad is already loaded and a listener is set, the listener is told at once
		// and no load command is sent.
		if(rewardAdLoaded && rewardAdLoadedCB != null){
			rewardAdLoadedCB(true);
		}else{
			send(LOAD_REWARD, 0);
		}
	}
	
	public bool showInterstitial(){
		if(intAdLoaded){
			// Cleared before sending, so a second call returns false until the native side reports
			// a new ad as loaded.
			intAdLoaded = false;
			send(SHOW_INTERSTITIAL, 0);
			return true;
		}
		return false;
	}
	
	public bool showReward(){
		if(rewardAdLoaded){
			rewardAdLoaded = false;
			send(SHOW_REWARD, 0);
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Replies encode booleans as arg1 or arg2 equal to 1, and any other value means false. Unknown
	/// commands are ignored.
	/// </summary>
	public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data){
		switch(command){
		case R_INT_AD_STATUS:
			onIntAdStatusChanged(arg1 == 1);
			break;

		case R_INT_AD_SHOW_STATUS:
			onIntAdShowStatus(arg1 == 1);
			break;

		case R_REWARD_AD_STATUS:
			onRewardAdStatusChanged(arg1 == 1);
			break;

		case R_REWARD_AD_SHOW_STATUS:
			onRewardAdShowStatus(arg1 == 1, arg2 == 1);
			break;

		case R_REWARD_ADS_AVAILABLE:
			// This lookup removes the stored callback, and an unknown reqId throws
			// KeyNotFoundException.
			var cb = getCallback<Action<bool>>(reqId, CB_SUCCESS);
			cb(arg1 == 1);
			break;
		}
	}

	private void onIntAdStatusChanged(bool status){
		this.intAdLoaded = status;
	}
	
	private void onRewardAdStatusChanged(bool status){
		this.rewardAdLoaded = status;
		if(rewardAdLoadedCB != null){
			rewardAdLoadedCB(status);
		}
	}
	
	private void onIntAdShowStatus(bool status){
		if(showCB != null){
			showCB(status);
		}
	}
	
	private void onRewardAdShowStatus(bool status, bool completed){
		if(showRewardCB != null){
			showRewardCB(status, completed);
		}
	}

}

}

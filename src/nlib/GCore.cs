/*
 * Holds app-wide game services as a lazily created single instance. It keeps a sound preference in
 * a cloud-synced log, plays interstitial ads between games and mutes sound while any ad is shown.
 * Callers register sound and data-update callbacks and call onGameStarted and onGameEnded around
 * each game.
 */
using System;
using System.Collections.Generic;
using NativeComm.core;
using NativeComm.storage2;
using NativeComm.util;
using UnityEngine;

namespace nlib
{
	public class GCore : BaseCore
	{
		static GCore instance;
		const string STORAGE_NAME = "cha";
		const string PREF_SOUNDS = "snd";
		const string PREF_NOTIFICATIONS = "notf"; 

		string buildVersion;
		bool hasGameStarted;
		Action updateDataCB;
		Action<bool> soundsCB;
		Action intAdClosedCB;

		public static GCore get()
		{
			if (instance == null)
				instance = new GCore();
			return instance;
		}

		GCore()
		{
			setShouldInitGameServices(InitStatus.WILL_INIT);

			((CloudLogStorage2)initCloudStorage(STORAGE_NAME, "STORAGE_SECRET_PLACEHOLDER", true, null)).setOnDataUpdatedConflictCallback(userChanged =>
			{
				// On a remote data update, the sound state is pushed again, and the data-update
				// callback runs only when no game is in progress.
				if(soundsCB != null)
					soundsCB(getSoundState());

				if (!hasGameStarted && updateDataCB != null)
					updateDataCB();
			}, (ctl, newData) => resolveTransactionsLogConflict(ctl, newData));




			// The close callback fires only when an interstitial is hidden, and only if
			// onGameEnded has armed one.
			getAds().setIntAdShowCB(visible =>
			{
				adVisible(visible);
				if (!visible && intAdClosedCB != null)
					intAdClosedCB();
			});

			getAds().setRewardAdLoadedCB(status =>
			{

			});
			getAds().setRewardAdShowCB((visible, completed) => adVisible(visible));
		}

		public string getBuildVersion()
		{
			return buildVersion;
		}

		public void onGameStarted()
		{
			hasGameStarted = true;
			getAds().loadInterstitial();
		}

		public void onGameEnded(Action cb)
		{
			hasGameStarted = false;
			if (getAds().hasIntAd())
			{
				// The one-shot wrapper clears itself before calling cb, so a later ad close does
				// not repeat it.
				intAdClosedCB = () =>
				{
					intAdClosedCB = null;
					cb();
				};
				getAds().showInterstitial();
			}
			else
				cb();
		}

		

		public void showLeaderboard()
		{
		}

		public void setSoundCallback(Action<bool> cb)
		{
			soundsCB = cb;
			if (cb != null)
				cb(getSoundState());
		}

		public void setUpdateDataCB(Action u)
		{
			updateDataCB = u;
		}

		public bool getSoundState()
		{
			return getTransactionsLog().get(PREF_SOUNDS, true);
		}

		/// <summary>
		/// Throws until initCore has finished; the flipped value is committed to the log before
		/// listeners hear of it.
		/// </summary>
		public void toggleSound()
		{
			if (!isCoreInitialized())
				throw new Exception("Core not initialized");

			var newState = !getSoundState();
			getTransactionsLog().setTimedValue(PREF_SOUNDS, newState).commit();

			if (soundsCB != null)
				soundsCB(newState);
		}

		/// <summary>
		/// The build version is null until base init and the package-version lookup have both
		/// completed, and only then does initCB run.
		/// </summary>
		public override void initCore(Action initCB)
		{
			base.initCore(() =>
			{
				getMisc().getPackageVersion(ver =>
				{
					buildVersion = ver;
					initCB();
				});
			});
		}

		/// <summary>
		/// While an ad shows, the back action is disabled and sound is muted through soundsCB; both
		/// are restored after it closes, but only when sound is enabled.
		/// </summary>
		void adVisible(bool visible)
		{
			if (visible)
			{
				setBackActionEnabled(false);

				if (getSoundState() && soundsCB != null)
					soundsCB(false);
			}
			else
			{
				setBackActionEnabled(true);

				if (getSoundState() && soundsCB != null)
					soundsCB(true);
			}
		}

		

		
		CloudLogStorage2 getTransactionsLog()
		{
			return (CloudLogStorage2)getStorage(STORAGE_NAME);
		}

		/// <summary>
		/// Preference keys are merged as timed values and every other key goes through mergeOther.
		/// </summary>
		void resolveTransactionsLogConflict(CloudLogStorage2 ctl, Dictionary<string, object> newData)
		{
			foreach (var kv in newData)
			{
				if (kv.Key == PREF_SOUNDS || kv.Key == PREF_NOTIFICATIONS)
					ctl.mergeTimedValue(kv.Key, newData);
				else
					ctl.mergeOther(kv.Key, kv.Value);
			}
		}
	}

}

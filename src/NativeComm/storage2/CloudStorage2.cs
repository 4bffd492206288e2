/*
 * Keeps one named key-value store in sync with a per-user cloud save through the game library and
 * optional extra storage providers. setUser starts a user change: it resets state, loads local
 * data, then requests cloud data and arms retry timers. Results come back through onStorageData,
 * which either seeds an empty cloud slot or sends the cloud copy into onConflict. Conflicts are
 * decrypted on a background task, handed one by one to the merge callback and then
 * force-committed, while later arrivals queue in PendingConflicts. Each async step calls
 * checkInNewUserOrNotSame and stops when the user changed or a newer user is queued.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using NativeComm.components;
using NativeComm.components.gamelib;
using NativeComm.core;
using NativeComm.storage2.providers;
using NativeComm.util;
using UnityEngine;
using UnityEngine.Networking;
using WSA.util;

namespace NativeComm.storage2
{
    public class CloudStorage2 : Storage2
    {
        /// <summary>
        /// Number of trailing characters of the user id that getPassword mixes into the per-user
        /// password.
        /// </summary>
        private const int PASS_LEN = 3;
        /// <summary>
        /// Starting delay before cloud data is requested again after a failed load; onStorageData
        /// grows it by 15% per failure and setUser resets it.
        /// </summary>
        private const int DEFAULT_RELOAD_SECONDS = 30;
        
        private readonly GameLib gLib;

        private readonly Action<CloudStorage2, bool> onDataUpdated;
        private readonly Action<CloudStorage2, Dictionary<string, object>> onHasConflictCB;

        /// <summary>
        /// Not readonly because sendInitialDataLoadEvent clears it after the first call, so it
        /// fires at most once and later results go to onDataUpdated instead.
        /// </summary>
        private Action<CloudStorage2> onInitialDataLoad;

        /// <summary>
        /// May be null; every use checks for null first.
        /// </summary>
        private readonly List<BaseStorageProvider> providers;

        private float onDataNotReceivedReloadSeconds = DEFAULT_RELOAD_SECONDS;
        
        /// <summary>
        /// Set when setUser gets past its early returns for the first time. Until then provider
        /// data is ignored, and loadStorageData skips the base load when cloud sync is on.
        /// </summary>
        private bool hasInitialUserSet;

        private UserInfo currentUser;
        /// <summary>
        /// User requested while a change was in progress. newUserSet marks that one is queued,
        /// because null is also a valid user.
        /// </summary>
        private UserInfo newUser;
        private bool newUserSet;

        /// <summary>
        /// True from the start of a user change until a data-updated or initial-load event is sent.
        /// While it is true, canLoadData refuses and setUser queues the new user.
        /// </summary>
        private bool inUserChange;

        /// <summary>
        /// Timer generation counter: scheduled callbacks capture its value and do nothing if it has
        /// been incremented since.
        /// </summary>
        private int setUserTimeoutIndex;
        private bool receivedFirstDataForUser;

        private int onDataNotReceivedRetryIndex;
        /// <summary>
        /// Index delivered with the last saved-game result, sent back in gLib.setStorageData.
        /// </summary>
        private int currentDataIndex;

        private bool inConflict;
        /// <summary>
        /// Conflicts that arrived while another one was being handled; checkHasPendingConflicts
        /// drains them one at a time.
        /// </summary>
        private PendingConflicts pendingConflicts;

        /// <summary>
        /// Key of a flag stored in the data itself, so data from before login is carried into a
        /// user's cloud slot only once.
        /// </summary>
        private const string PREF_MIGRATED = "__mgrt__fi1963--";
        /// <summary>
        /// Local data captured at first login. onStorageData uses it when the cloud has no data for
        /// the user, then clears it.
        /// </summary>
        private Dictionary<string, object> oldData;
        
        /// <summary>
        /// Registers each provider and the game library callbacks. Provider data arrives tagged
        /// with the current user and data index. Game library results carry their own user id and
        /// index.
        /// </summary>
        public CloudStorage2(string name, string pass, bool isLegacyRW, BaseCore core, Action<CloudStorage2, bool> onDataUpdated, Action<CloudStorage2, Dictionary<string, object>> onHasConflictCB, Action<CloudStorage2> onInitialDataLoad, List<BaseStorageProvider> providers = null) : base(name, pass, isLegacyRW)
        {
            this.gLib = core.getGameLib();

            this.onDataUpdated = onDataUpdated;
            this.onHasConflictCB = onHasConflictCB;
            this.onInitialDataLoad = onInitialDataLoad;
            this.providers = providers;

            if(providers != null)
            {
                foreach(var provider in providers)
                {
                    provider.init(core, (providerData, providerUser) => onStorageData(providerData, providerUser), getName());
                }
            }

            // Game library results pass updateTimeoutIndexes as true, so they cancel the pending
            // first-data and retry timers.
            gLib.setSavedGameCB(name, sd => onStorageData(sd.sData, sd.isOK, sd.userId, sd.index, null, true),
                (conflictDataList, userId) => onConflict(new ConflictData(conflictDataList, null), true, userId));
        }

        /// <summary>
        /// After resume, requests cloud data again once 1 second has passed. canLoadData is checked
        /// again because a user change or conflict may have started during the wait.
        /// </summary>
        public override void onResume()
        {
            base.onResume();

            if(canLoadData())
            {
                ThreadBehaviour.waitForSeconds(1, () =>
                {
                    if(canLoadData())
                    {
                        gLib.loadStorageData(getName(), currentUser.id, useLegacyAPI(), true);
                    }
                });
            }
        }

        /// <summary>
        /// Merge helper for the conflict callback: keeps the local value and takes the incoming one
        /// only when the key is missing or null.
        /// </summary>
        public void mergeOther(string key, object value)
        {
            if(get(key, null) == null)
            {
                set(key, value);
            }
        }

        /// <summary>
        /// Sets the key to acceptedState only when the incoming value equals it, so once either
        /// side holds acceptedState the merge keeps it. value must be a bool or the cast throws.
        /// </summary>
        public void mergeBool(string key, object value, bool acceptedState)
        {
            if(acceptedState == (bool) value)
            {
                set(key, acceptedState);
            }
        }

        /// <summary>
        /// Keeps the larger of the cached and incoming numbers: with cached 5, incoming 8 sets 8
        /// and incoming 3 leaves 5.
        /// </summary>
        public void mergeBiggerInt(string key, object value)
        {
            var cachedValue = get(key, 0);
            var newValue = toInt(value);

            if(newValue > cachedValue)
            {
                set(key, newValue);
            }
        }

        /// <summary>
        /// Picks between the local and incoming value using the companion timestamp stored under
        /// key + "-t".
        /// </summary>
        public void mergeTimedValue(string key, Dictionary<string, object> newData)
        {
            if (!newData.TryGetValue(key, out var value))
            {
                return;
            }
            
            var timeKey = key + "-t";
            var cachedTime = get(timeKey, 0);
            
            // A positive incoming time decides on its own: with cached time 100, incoming 150
            // overwrites and incoming 80 keeps the local value.
            if(newData.TryGetValue(timeKey, out var newTimeObj))
            {
                var newTime = toInt(newTimeObj);

                if(newTime > 0)
                {
                    if(newTime > cachedTime)
                    {
                        setTimedValue(key, value);
                    }
                    
                    return;
                }
            }
            
            // Without a usable incoming time, the value is taken only if no timestamp is cached
            // yet.
            if(cachedTime == 0)
            {
                setTimedValue(key, value);
            }
        }

        /// <summary>
        /// Cloud reloads are allowed only after the first data for a settled user has arrived and
        /// while no conflict is being handled.
        /// </summary>
        protected override bool canLoadData()
        {
            return base.canLoadData() && !inUserChange && !inConflict && receivedFirstDataForUser && hasCloudSync() && currentUser != null;
        }

        /// <summary>
        /// Entry point for login and logout. After the first call, a repeat call for the same user
        /// is ignored and a call during a change is queued until checkInNewUserOrNotSame replays
        /// it. Without cloud sync or the legacy API, a later switch only updates the user and
        /// providers, with no reload.
        /// </summary>
        public void setUser(UserInfo uInfo)
        {
            var isSameUserAgain = isSameUser(currentUser, uInfo?.id) && hasInitialUserSet;
            
            if(isSameUserAgain)
            {
                newUser = null;
                newUserSet = false;
                return;
            }
            
            if(inUserChange)
            {
                newUser = uInfo;
                newUserSet = true;
                return;
            }
            
            if(hasInitialUserSet && !useLegacyAPI() && !hasCloudSync())
            {
                currentUser = uInfo;
                setProvidersMainUser(uInfo, false);
                
                return;
            }

            // Bumping both counters invalidates timers armed for the previous user.
            ++onDataNotReceivedRetryIndex;
            ++setUserTimeoutIndex;
            onDataNotReceivedReloadSeconds = DEFAULT_RELOAD_SECONDS;
            oldData = null;

            if(useLegacyAPI() || hasCloudSync())
            {
                // First login on a device that already holds local data: the flag is set and
                // committed, and the data is kept in oldData so it can seed the user's cloud slot
                // if that slot is empty.
                if(currentUser == null && uInfo != null && getData() != null && !get(PREF_MIGRATED, false))
                {
                    set(PREF_MIGRATED, true);

                    oldData = getData();
                    commit();
                }
            }
            
            hasInitialUserSet = true;
            inUserChange = true;
            
            receivedFirstDataForUser = false;
            inConflict = false;
            pendingConflicts = null;

            // Pending or in-progress commits belonged to the previous user, so their flags are
            // cleared.
            clearNeedsToCommitFlag();
            clearInCommitFlag();
            
            currentUser = uInfo;

            // The callback runs after local data for the new user is loaded. If another user was
            // queued or set meanwhile, this change is abandoned.
            loadStorageData(uInfo, () =>
            {
                if(checkInNewUserOrNotSame(currentUser, uInfo))
                {
                    return;
                }
                
                setUserStep2(uInfo);
            });
        }

        /// <summary>
        /// With cloud sync and a signed-in user, reports local data at once when no initial-load
        /// callback is waiting, then starts requesting cloud data. In every other case the user
        /// change ends here.
        /// </summary>
        private void setUserStep2(UserInfo uInfo)
        {
            if(hasCloudSync())
            {
                if(uInfo != null)
                {
                    if(onInitialDataLoad == null && hasData())
                    {
                        onDataUpdated(this, true);
                    }
                    
                    setUserChangeFirstDataRequestTimeout(uInfo);
                }
                else
                {
                    sendDataUpdatedEventFromUserChanged();
                }
            }
            else
            {
                sendDataUpdatedEventFromUserChanged();
            }
            
            setProvidersMainUser(uInfo, true);
        }

        private void setProvidersMainUser(UserInfo uInfo, bool hasDataChange)
        {
            if(providers != null)
            {
                foreach(var p in providers)
                {
                    p.setMainUser(uInfo, hasDataChange);
                }
            }
        }
        
        /// <summary>
        /// Requests cloud data and re-arms itself every 15 seconds until a result bumps
        /// setUserTimeoutIndex. While the initial-load callback is still pending, each expiry ends
        /// the user change with local data.
        /// </summary>
        private void setUserChangeFirstDataRequestTimeout(UserInfo uInfo)
        {
            ++setUserTimeoutIndex;
            var index = setUserTimeoutIndex;

            ThreadBehaviour.waitForSeconds(15, () =>
            {
                if(checkInNewUserOrNotSame(currentUser, uInfo) || index != setUserTimeoutIndex)
                {
                    return;
                }
                
                if(onInitialDataLoad != null)
                {
                    sendDataUpdatedEventFromUserChanged();
                }
                
                setUserChangeFirstDataRequestTimeout(uInfo);
            });
            
            gLib.loadStorageData(getName(), uInfo.id, useLegacyAPI(), false);
        }

        /// <summary>
        /// For each available provider, encrypts the serialized data with a password derived from
        /// that provider's crypt user. The data is handed over only if it differs from what the
        /// provider already holds.
        /// </summary>
        protected override void onPreEncryptDataWorkerThread(UserInfo uInfo, string sData, bool doEncrypt, string pass, int commitIndex)
        {
            if(sData == null || providers == null)
            {
                return;
            }
            
            var baseName = getName();

            foreach(var p in providers)
            {
                if(p.isAvailable())
                {
                    string providerData = null;

                    if(doEncrypt && pass != null)
                    {
                        // An encryption failure leaves providerData null, so that provider is
                        // skipped for this commit.
                        try
                        {
                            providerData = Crypt.encrypt(sData, getPassword(p.getCryptUser(), pass, true));
                        }
                        catch(Exception)
                        {
                        }
                    }
                    else
                    {
                        providerData = sData;
                    }
                    
                    if(providerData != null && providerData != p.getData())
                    {
                        ThreadBehaviour.run(() =>
                        {
                            // Checked again when the callback runs, since provider availability
                            // and the commit index may change in between.
                            if(p.isAvailable() && !hasWrongCommitIndex(commitIndex))
                            {
                                p.setNewData(uInfo, providerData);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Outside a forced save, nothing is saved while a conflict is open. The user is always
        /// replaced by currentUser. The base result stops on a stale commit, a changed user or a
        /// queued conflict. It finishes without uploading before the first cloud result, without
        /// changes, or without a user or cloud sync.
        /// </summary>
        protected override void saveData(UserInfo uInfo, bool forced, bool resolve, int commitIndex, Action<string, bool> cb)
        {
            if(!forced && inConflict)
            {
                return;
            }

            uInfo = currentUser;
            
            base.saveData(uInfo, forced, resolve, commitIndex, (sData, hasChanges) =>
            {
                if(hasWrongCommitIndex(commitIndex))
                {
                    return;
                }

                if(checkInNewUserOrNotSame(currentUser, uInfo))
                {
                    return;
                }

                if(checkHasPendingConflicts(uInfo, resolve))
                {
                    return;
                }
                
                // Before the first cloud result, an unforced save finishes without uploading
                // anything.
                if(!receivedFirstDataForUser && !forced)
                {
                    cb(sData, hasChanges);
                    return;
                }

                if(!hasChanges && !resolve)
                {
                    onFinishConflictCheck(uInfo, false);
                    cb(sData, hasChanges);
                    return;
                }

                if(uInfo == null || !hasCloudSync())
                {
                    onFinishConflictCheck(uInfo, forced);
                    cb(sData, hasChanges);
                    return;
                }

                // Sends currentDataIndex from the last received result. The returned status is not
                // inspected; completion only ends the conflict check.
                gLib.setStorageData(getName(), sData, resolve, currentDataIndex, uInfo.id, useLegacyAPI(), status =>
                {
                    if(checkInNewUserOrNotSame(currentUser, uInfo))
                    {
                        return;
                    }
                    
                    if(checkHasPendingConflicts(uInfo, false))
                    {
                        return;
                    }
                    
                    onFinishConflictCheck(uInfo, forced);
                    cb(sData, hasChanges);
                });
            });
        }

        /// <summary>
        /// Provider data path: ignored before any user is set. Otherwise it is treated as data for
        /// the current user at the current data index, without bumping the timeout indexes.
        /// </summary>
        private void onStorageData(string sData, UserInfo decryptUser)
        {
            if(!hasInitialUserSet)
            {
                return;
            }
            
            onStorageData(sData, true, currentUser?.id, currentDataIndex, decryptUser, false);
        }

        /// <summary>
        /// Handles a load result. A successful null result means the cloud slot is empty, so it is
        /// seeded from oldData or an empty dictionary and reported. A successful non-null result
        /// goes through onConflict. A failed load ends a running user change with the local data
        /// and, until first data arrives, schedules one retry.
        /// </summary>
        private void onStorageData(string sData, bool isOK, string userId, int dataIndex, UserInfo decryptUser, bool updateTimeoutIndexes)
        {
            if(checkInNewUserOrNotSame(currentUser, userId))
            {
                return;
            }

            if(updateTimeoutIndexes)
            {
                ++setUserTimeoutIndex;
                ++onDataNotReceivedRetryIndex;
            }
            
            currentDataIndex = dataIndex;
            
            if(isOK)
            {
                if(sData == null)
                {
                    var hasInitialData = false;
                    
                    if(oldData != null)
                    {
                        setData(currentUser, oldData);
                        oldData = null;
                        
                        hasInitialData = true;
                    }
                    else if(!hasData())
                    {
                        hasInitialData = true;
                        setData(currentUser, new Dictionary<string, object>());
                    }
                    
                    sendDataUpdatedEventFromDataResult(currentUser, hasInitialData);
                    return;
                }
                
                oldData = null;
                
                onConflict(new ConflictData(sData, decryptUser), false, userId);
            }
            else
            {
                if(inUserChange)
                {
                    if(!hasData())
                    {
                        setData(currentUser, new Dictionary<string, object>());
                    }
                    sendDataUpdatedEventFromUserChanged();
                }

                // The delay grows by 1.15 per failure: 30, then 34.5, then 39.675 seconds. The
                // captured index drops the retry if another result or user change came first.
                if(!receivedFirstDataForUser)
                {
                    var index = onDataNotReceivedRetryIndex;
                    
                    ThreadBehaviour.waitForSeconds(onDataNotReceivedReloadSeconds, () =>
                    {
                        if(checkInNewUserOrNotSame(currentUser, userId) || index != onDataNotReceivedRetryIndex)
                        {
                            return;
                        }
                        
                        gLib.loadStorageData(getName(), userId, useLegacyAPI(), false);
                    });
                    
                    onDataNotReceivedReloadSeconds *= 1.15f;
                }
            }
        }

        /// <summary>
        /// Only one conflict is handled at a time. Others are queued, and one real conflict marks
        /// the whole queue as real.
        /// </summary>
        private void onConflict(ConflictData conflictDataContainer, bool isRealConflict, string userId)
        {
            if(checkInNewUserOrNotSame(currentUser, userId))
            {
                return;
            }
                
            if(inConflict)
            {
                if(pendingConflicts == null)
                {
                    pendingConflicts = new PendingConflicts();
                }

                if(isRealConflict)
                {
                    pendingConflicts.hasRealConflicts = true;
                }
                
                pendingConflicts.conflicts.Add(conflictDataContainer);
            }
            else
            {
                ++setUserTimeoutIndex;
                ++onDataNotReceivedRetryIndex;

                inConflict = true;

                var uInfo = currentUser;

                // Decryption runs as a background task. Entries that fail to decrypt are dropped,
                // and if none remain the check ends without new data.
                BGTask.Run(() =>
                {
                    var conflicts = new List<Dictionary<string, object>>(conflictDataContainer.dataList.Count);
                    
                    foreach(var conflict in conflictDataContainer.dataList)
                    {
                        var decrypted = decryptData(uInfo, (string) conflict, conflictDataContainer.cryptUser);
                        if(decrypted != null)
                        {
                            conflicts.Add(decrypted);
                        }
                    }
                    
                    ThreadBehaviour.run(() =>
                    {
                        if(checkInNewUserOrNotSame(currentUser, uInfo))
                        {
                            return;
                        }
                        
                        if(conflicts.Count > 0)
                        {
                            onConflictStep2(conflicts, isRealConflict, uInfo);
                        }
                        else
                        {
                            onFinishConflictCheck(uInfo, false);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// With no local data, the first entry becomes the data, and a single entry ends there.
        /// Each remaining entry goes to the merge callback with checks postponed. The result is
        /// force-committed unless another conflict was queued meanwhile.
        /// </summary>
        private void onConflictStep2(List<Dictionary<string, object>> conflicts, bool isRealConflict, UserInfo uInfo)
        {
            if(!hasData())
            {
                if(conflicts.Count == 1)
                {
                    setData(uInfo, conflicts[0]);
                    onFinishConflictCheck(uInfo, true);
                    return;
                }
                
                setData(uInfo, conflicts[0]);
                conflicts.RemoveAt(0);
            }
            

            
            foreach(var conflict in conflicts)
            {
                setPostponeCheckInited(true);

                // Exceptions from the merge callback are swallowed, so one failed merge does not
                // stop the remaining entries or the commit.
                try
                {
                    onHasConflictCB(this, conflict);
                }
                catch(Exception)
                {
                }
                finally
                {
                    setPostponeCheckInited(false);
                }
            }
            
            if(checkHasPendingConflicts(uInfo, false))
            {
                return;
            }

            forceCommit(isRealConflict);
        }

        private void onFinishConflictCheck(UserInfo uInfo, bool hasNewData)
        {
            if(checkHasPendingConflicts(uInfo, false))
            {
                return;
            }
                
            inConflict = false;
            sendDataUpdatedEventFromDataResult(uInfo, hasNewData);
        }
        
        /// <summary>
        /// Takes the oldest queued conflict, starts it and returns true so the caller stops. The
        /// resolve flag or a recorded real conflict makes it handled as real.
        /// </summary>
        private bool checkHasPendingConflicts(UserInfo uInfo, bool forceRealConflictsFromResolve)
        {
            if(pendingConflicts != null && pendingConflicts.conflicts.Count > 0)
            {
                inConflict = false;

                var conflictData = pendingConflicts.conflicts[0];
                pendingConflicts.conflicts.RemoveAt(0);
                
                onConflict(conflictData, forceRealConflictsFromResolve || pendingConflicts.hasRealConflicts, uInfo?.id);
                
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Ends a user change on a cloud result. The first such result sends the initial-load event
        /// if one is registered; later results notify only when there is new data.
        /// </summary>
        private void sendDataUpdatedEventFromDataResult(UserInfo uInfo, bool hasNewData)
        {
            inUserChange = false;
            
            if(checkInNewUserOrNotSame(currentUser, uInfo))
            {
                return;
            }

            receivedFirstDataForUser = true;

            if(onInitialDataLoad != null)
            {
                sendInitialDataLoadEvent();
                return;
            }

            if(hasNewData)
            {
                onDataUpdated(this, false);
            }
        }

        /// <summary>
        /// Ends a user change without cloud data and notifies with true, while the data-result path
        /// passes false.
        /// </summary>
        private void sendDataUpdatedEventFromUserChanged()
        {
            inUserChange = false;
            
            if(onInitialDataLoad != null)
            {
                sendInitialDataLoadEvent();
                return;
            }
            
            onDataUpdated(this, true);
        }

        private void sendInitialDataLoadEvent()
        {
            if(onInitialDataLoad != null)
            {
                onInitialDataLoad(this);
                onInitialDataLoad = null;
            }
        }

        private bool checkInNewUserOrNotSame(UserInfo uInfo1, UserInfo uInfo2)
        {
            return checkInNewUserOrNotSame(uInfo1, uInfo2?.id);
        }
        
        /// <summary>
        /// Returns true when the caller should abandon its async work. A queued user is consumed
        /// here: inUserChange is cleared first, so the replayed setUser starts a new change instead
        /// of queuing again.
        /// </summary>
        private bool checkInNewUserOrNotSame(UserInfo uInfo1, string userId)
        {
            if(newUserSet)
            {
                inUserChange = false;
                
                var uInfo = newUser;
        
                newUser = null;
                newUserSet = false;
        
                setUser(uInfo);
        
                return true;
            }
            
            if(!isSameUser(uInfo1, userId))
            {
                return true;
            }

            return false;
        }
        
        protected override void loadStorageData(UserInfo uInfo, Action cb)
        {
            if(!hasCloudSync() || hasInitialUserSet)
            {
                base.loadStorageData(currentUser, cb);
            }
            else
            {
                cb();
            }
        }

        /// <summary>
        /// Two nulls count as the same signed-out user; otherwise the ids must match exactly.
        /// </summary>
        private static bool isSameUser(UserInfo uInfo1, string userId)
        {
            if(uInfo1 == null && userId == null)
            {
                return true;
            }

            if(uInfo1 != null && userId != null && uInfo1.id == userId)
            {
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Builds the per-user storage name. Slashes, backslashes and colons become underscores and
        /// semicolons are dropped, so base "save" with id "a/b:c;d" becomes "save_ua_b_cd".
        /// </summary>
        protected override string getName(UserInfo uInfo, string bName, bool force)
        {
            if(uInfo != null && (force || useLegacyAPI() || hasCloudSync()))
            {
                var id = uInfo.id.Replace("/", "_").Replace("\\", "_").Replace(":", "_").Replace(";", "");
                
                return bName + "_u" + id;
            }

            return base.getName(uInfo, bName, force);
        }

        /// <summary>
        /// Builds the per-user password: drops the first n characters of p and appends the last n
        /// characters of the user id, where n is the id length capped at 3. With p "abcdefgh" and
        /// id "user42" this gives "defgh" + "r42" = "defghr42".
        /// </summary>
        protected override string getPassword(UserInfo uInfo, string p, bool force)
        {
            if(uInfo != null && (force || !hasCloudOnlyData() && (useLegacyAPI() || hasCloudSync())))
            {
                var len = uInfo.id.Length;
                
                if(len > PASS_LEN)
                {
                    len = PASS_LEN;
                }

                return p.Substring(len) + uInfo.id.Substring(uInfo.id.Length - len);
            }

            return p;
        }
    }
    
    /// <summary>
    /// Queue of conflict results waiting for the current one. hasRealConflicts stays set until the
    /// queue object is replaced.
    /// </summary>
    class PendingConflicts
    {
        public bool hasRealConflicts;
        public readonly List<ConflictData> conflicts = new List<ConflictData>();
    }
    
    /// <summary>
    /// One conflict result: its entries to decrypt plus the user passed to decryptData for them.
    /// </summary>
    class ConflictData
    {
        public readonly List<object> dataList;
        public readonly UserInfo cryptUser;
                
        public ConflictData(List<object> dataList, UserInfo cryptUser)
        {
            this.dataList = dataList;
            this.cryptUser = cryptUser;
        }

        public ConflictData(object data, UserInfo cryptUser)
        {
            dataList = new List<object>(1);
            dataList.Add(data);
                
            this.cryptUser = cryptUser;
        }
    }
}

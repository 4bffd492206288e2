/*
 * Storage2 keeps its data in memory and writes it to a file, in these steps. masterInit must run
 * first: get and set throw until a load has finished, unless a subclass postpones that check. set
 * only changes the in-memory dictionary and marks it dirty. commit takes the JSON snapshot on the
 * calling thread, encrypts and writes it on a BGTask worker, then reports back on the main thread
 * through ThreadBehaviour. The commitIndex, savingIndex and saveLock fields decide which of
 * several commits in flight may write the file. Subclasses change the file name, password and save
 * or load steps through the virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using fastJSON;
using NativeComm.components.gamelib;
using NativeComm.util;
using UnityEngine;
using WSA.util;

namespace NativeComm.storage2
{
    /// <summary>
    /// A named set of key/value data kept in a file under the data folder, encrypted with the
    /// storage's password when it has one. Changes are written by commit, on a worker thread;
    /// commits are numbered so an older one never overwrites a newer one.
    /// </summary>
    public class Storage2
    {
        private readonly string name;
        private readonly string pass;
        private readonly bool isLegacyRW;
        private readonly object saveLock = new object();

        /// <summary>
        /// Set only by masterInit.
        /// </summary>
        private bool cloudSync;
        private bool cloudOnlyData;
        /// <summary>
        /// Stays null when no file exists or the file fails to decrypt or parse; readers then get
        /// their defaults.
        /// </summary>
        private Dictionary<string, object> data;
        /// <summary>
        /// The user of the last load or setData; commit and forceCommit save under this user.
        /// </summary>
        private UserInfo dataUser;
        private bool inited;
        private bool postponeCheckInited;
        private bool needsToCommit;
        private bool inCommit;
        /// <summary>
        /// Last index handed out by nextCommitIndex; savingIndex is the index of the commit that
        /// started saving most recently.
        /// </summary>
        private int commitIndex;
        private int savingIndex;

        public Storage2(string name, string pass, bool isLegacyRW)
        {
            this.name = name;
            this.pass = pass;
            this.isLegacyRW = isLegacyRW;
        }

        /// <summary>
        /// Gives every storage the two flags and loads it from disk, then calls back.
        /// </summary>
        public static void masterInit(Dictionary<string, Storage2> storages, bool isCloudStorageAvailable, bool hasCloudOnlyUserData, Action onDone)
        {
            // The counter sits in a one-element array so every load callback decrements the same
            // value; onDone runs once, when the last storage reports. With no storages no callback
            // would ever come, so onDone is called at once.
            int[] left = { storages.Count };
            if (left[0] == 0)
            {
                onDone();
                return;
            }
            // The loop walks a copy of the values, so a change to the dictionary during the loop
            // cannot break the enumeration.
            foreach (Storage2 st in new List<Storage2>(storages.Values))
            {
                st.cloudSync = isCloudStorageAvailable;
                st.cloudOnlyData = hasCloudOnlyUserData;
                st.loadStorageData(null, () =>
                {
                    if (--left[0] == 0)
                    {
                        onDone();
                    }
                });
            }
        }

        public object get(string key, object defValue)
        {
            checkInited();
            object v;
            // A key stored with a null value returns null here, not defValue; the typed overloads
            // below then fall back to their default.
            return data != null && data.TryGetValue(key, out v) ? v : defValue;
        }

        public int get(string key, int defValue)
        {
            object v = get(key, null);
            // Convert.ToInt32 accepts any numeric type the JSON parser produced, and rounds
            // doubles to the nearest even integer: 2.5 gives 2 and 3.5 gives 4.
            return v == null ? defValue : toInt(v);
        }

        public long get(string key, long defValue)
        {
            object v = get(key, null);
            return v == null ? defValue : Convert.ToInt64(v);
        }

        public bool get(string key, bool defValue)
        {
            object v = get(key, null);
            // A stored value that is not a bool throws InvalidCastException.
            return v == null ? defValue : (bool) v;
        }

        public Storage2 set(string key, object value)
        {
            checkInited();
            if (data == null)
            {
                data = new Dictionary<string, object>();
            }
            data[key] = value;
            // saveData reports this flag as hasChanges and then clears it.
            needsToCommit = true;
            return this;
        }

        /// <summary>
        /// Keeps the time of the change, in seconds, under key + "-t", for mergeTimedValue.
        /// </summary>
        public Storage2 setTimedValue(string key, object value)
        {
            set(key, value);
            // The value and its time each mark the data dirty, so the next commit writes both.
            return set(key + "-t", (int) DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        public void commit()
        {
            saveData(dataUser, false, false, nextCommitIndex(), (sData, hasChanges) => { });
        }

        public virtual void onResume()
        {
        }

        private void checkInited()
        {
            // postponeCheckInited lets a subclass allow reads and writes before its data has
            // loaded.
            if (!inited && !postponeCheckInited)
            {
                throw new Exception("Storage not inited: " + name);
            }
        }

        private int nextCommitIndex()
        {
            // Indices are taken under the same lock the worker threads use, so every commit gets a
            // unique, increasing number.
            lock (saveLock)
            {
                return ++commitIndex;
            }
        }

        /// <summary>
        /// True once a newer commit has started saving; a commit a subclass dropped does not count.
        /// </summary>
        protected bool hasWrongCommitIndex(int commitIndex)
        {
            lock (saveLock)
            {
                return commitIndex != savingIndex;
            }
        }

        protected void forceCommit(bool resolve)
        {
            saveData(dataUser, true, resolve, nextCommitIndex(), (sData, hasChanges) => { });
        }

        /// <summary>
        /// A storage is not reloaded while one of its commits is being written.
        /// </summary>
        protected virtual bool canLoadData()
        {
            return !inCommit;
        }

        /// <summary>
        /// Writes the data for the user and calls back on the main thread with the stored string
        /// (encrypted when there is a password) and whether anything changed since the last
        /// commit.
        /// </summary>
        protected virtual void saveData(UserInfo uInfo, bool forced, bool resolve, int commitIndex, Action<string, bool> cb)
        {
            lock (saveLock)
            {
                // savingIndex is raised before the worker starts. An older commit's worker then
                // sees that it is stale and skips its write.
                savingIndex = commitIndex;
            }
            // The data is serialized here on the caller's thread, so the worker encrypts a
            // snapshot and later set calls do not change it.
            string sData = JsonSerializer.Serialize(data ?? new Dictionary<string, object>());
            bool hasChanges = needsToCommit;
            needsToCommit = false;
            // While this flag is set, canLoadData refuses reloads.
            inCommit = true;
            string path = getPath(uInfo);
            string password = pass == null ? null : getPassword(uInfo, pass, false);

            BGTask.Run(() =>
            {
                onPreEncryptDataWorkerThread(uInfo, sData, password != null, pass, commitIndex);
                string stored = password == null ? sData : Crypt.encrypt(sData, password);
                lock (saveLock)
                {
                    // The check and the write share one lock, so a newer commit cannot start
                    // saving between them. Example: commits 1 and 2 both start, so savingIndex is
                    // 2. Worker 1 finds 1 ≠ 2 and returns without writing or calling back; worker
                    // 2 writes.
                    if (hasWrongCommitIndex(commitIndex))
                    {
                        return;
                    }
                    BGTask.saveStorage(path, stored, isLegacyRW, getName(uInfo, name, false), () => { });
                }
                ThreadBehaviour.run(() =>
                {
                    // inCommit is cleared only by the newest commit; a newer commit still in
                    // flight keeps it set until its own callback runs.
                    if (!hasWrongCommitIndex(commitIndex))
                    {
                        inCommit = false;
                    }
                    cb(stored, hasChanges);
                });
            });
        }

        protected virtual void loadStorageData(UserInfo uInfo, Action cb)
        {
            BGTask.readStorage(getPath(uInfo), isLegacyRW, getName(uInfo, name, false), sData =>
            {
                ThreadBehaviour.run(() =>
                {
                    // A missing file gives null data, and so does a file that does not decrypt or
                    // parse. Either way the storage counts as inited.
                    Dictionary<string, object> loaded = sData == null ? null : decryptData(uInfo, sData, null);
                    dataUser = uInfo;
                    data = loaded;
                    inited = true;
                    cb();
                });
            });
        }

        private string getPath(UserInfo uInfo)
        {
            // The file sits under the persistent data folder, named by getName, so a subclass can
            // give each user a separate file.
            return Path.Combine(Application.persistentDataPath, getName(uInfo, name, false) + ".dat");
        }

        /// <summary>
        /// Null when the string does not decrypt or parse with this storage's password.
        /// </summary>
        protected Dictionary<string, object> decryptData(UserInfo uInfo, string sData, UserInfo cryptUser)
        {
            try
            {
                // A crypt user's password is taken with force true; otherwise the password of the
                // data's user is used.
                string json = pass == null ? sData
                    : Crypt.decrypt(sData, cryptUser != null ? getPassword(cryptUser, pass, true) : getPassword(uInfo, pass, false));
                // JSON that parses to something other than an object also gives null.
                return JSON.Instance.Parse(json) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected virtual void onPreEncryptDataWorkerThread(UserInfo uInfo, string sData, bool doEncrypt, string pass, int commitIndex)
        {
        }

        protected virtual string getName(UserInfo uInfo, string bName, bool force)
        {
            // The default ignores the user, so every user shares one file name and password unless
            // a subclass overrides this.
            return bName;
        }

        protected string getName()
        {
            return name;
        }

        protected virtual string getPassword(UserInfo uInfo, string p, bool force)
        {
            return p;
        }

        protected int toInt(object value)
        {
            return Convert.ToInt32(value);
        }

        protected bool hasCloudSync()
        {
            return cloudSync;
        }

        protected bool hasCloudOnlyData()
        {
            return cloudOnlyData;
        }

        protected bool useLegacyAPI()
        {
            return isLegacyRW;
        }

        protected bool hasData()
        {
            return data != null;
        }

        protected Dictionary<string, object> getData()
        {
            return data;
        }

        protected void setData(UserInfo uInfo, Dictionary<string, object> data)
        {
            this.dataUser = uInfo;
            // needsToCommit is left as it was, so replacing the data does not by itself make the
            // next commit report changes.
            this.data = data;
            inited = true;
        }

        protected void setPostponeCheckInited(bool postpone)
        {
            postponeCheckInited = postpone;
        }

        protected void clearNeedsToCommitFlag()
        {
            needsToCommit = false;
        }

        protected void clearInCommitFlag()
        {
            inCommit = false;
        }
    }
}

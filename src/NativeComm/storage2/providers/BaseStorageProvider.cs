using System;
using NativeComm.components.gamelib;
using NativeComm.core;

namespace NativeComm.storage2.providers {
    /// <summary>
    /// Another place a cloud storage keeps its data, beside game services; the game hands its
    /// providers to initCloudStorage.
    /// </summary>
    public abstract class BaseStorageProvider {
        public abstract void init(BaseCore core, Action<string, UserInfo> onData, string storageName);

        public abstract void setMainUser(UserInfo uInfo, bool hasDataChange);

        public abstract bool isAvailable();

        public abstract UserInfo getCryptUser();

        public abstract string getData();

        public abstract void setNewData(UserInfo uInfo, string sData);
    }
}

using System;
using System.Collections.Generic;
using NativeComm.core;
using NativeComm.storage2.providers;

namespace NativeComm.storage2
{
    /// <summary>
    /// The transactions log: a cloud storage whose data-updated and conflict callbacks are set
    /// after it is made. CloudStorage2 calls its own callbacks unchecked, so this hands it
    /// forwarders that skip while nothing is set.
    /// </summary>
    public class CloudLogStorage2 : CloudStorage2
    {
        private Action<bool> onDataUpdated;
        private Action<CloudLogStorage2, Dictionary<string, object>> onConflict;

        public CloudLogStorage2(string name, string pass, bool isLegacyRW, BaseCore core, Action<CloudStorage2> onInitialDataLoad, List<BaseStorageProvider> providers = null)
            : base(name, pass, isLegacyRW, core,
                (st, userChanged) => ((CloudLogStorage2) st).onDataUpdated?.Invoke(userChanged),
                (st, newData) => ((CloudLogStorage2) st).onConflict?.Invoke((CloudLogStorage2) st, newData),
                onInitialDataLoad, providers)
        {
        }

        public void setOnDataUpdatedConflictCallback(Action<bool> onDataUpdated, Action<CloudLogStorage2, Dictionary<string, object>> onConflict)
        {
            this.onDataUpdated = onDataUpdated;
            this.onConflict = onConflict;
        }
    }
}

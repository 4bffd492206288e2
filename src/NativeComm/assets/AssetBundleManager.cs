using NativeComm.core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NativeComm.assets
{
    /// <summary>
    /// This is the public facade over AssetBundleLoader. Every call is forwarded unchanged.
    /// </summary>
    public class AssetBundleManager
    {
        private readonly AssetBundleLoader loader;

        public AssetBundleManager(BaseCore core)
        {
            loader = new AssetBundleLoader(core);
        }

        /// <summary>
        /// Returns the quality tag to use when querying for feature based on quality
        /// </summary>
        public string getQualityTag()
        {
            return loader.getQualityTag();
        }

        public void setDefaults(string variant, string lang, string country)
        {
            loader.setDefaults(variant, lang, country);
        }

        public void load(string name, List<string> ignoreDependencyBundles, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
        {
            loader.load(name, ignoreDependencyBundles, onProgress, onFinished);
        }

        public void load(string name, List<string> ignoreDependencyBundles, string variant, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
        {
            loader.load(name, ignoreDependencyBundles, variant, onProgress, onFinished);
        }

        public void load(string name, List<string> ignoreDependencyBundles, string variant, string lang, string country, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
        {
            loader.load(name, ignoreDependencyBundles, variant, lang, country, onProgress, onFinished);
        }

        /// <summary>
        /// This unload has no parent. Unless force is set, whether the bundle really unloads is
        /// decided by AssetBundleInfo.unload.
        /// </summary>
        public void unload(string name, bool force = false)
        {
            loader.unload(name, null, force);
        }

        /// <summary>
        /// This must be hooked into the appropriate Unity game loop - Update method on a MonoBehavior since pending
        /// loads are polled from here
        /// </summary>
        public void onUpdate()
        {
            loader.onUpdate();
        }
    }
}

using System;
using System.Collections;
using NativeComm.assets;
using NativeComm.core;
using UnityEngine;
using WSA.util;

namespace NativeComm.util {
    /// <summary>
    /// The main-thread dispatcher: actions posted with run from any thread run in Update, where
    /// the asset bundle loader is polled too. It lives on one object kept across scenes.
    /// </summary>
    public class ThreadBehaviour : MonoBehaviour {
        private static ThreadBehaviour instance;
        private static readonly CQueue queue = new CQueue();
        private static AssetBundleManager assetBundleLoader;

        public static void init(BaseCore core) {
            if (instance == null) {
                GameObject go = new GameObject("ThreadBehaviour");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<ThreadBehaviour>();
            }
        }

        public static void run(Action a) {
            queue.add(a);
        }

        public static void waitForSeconds(float seconds, Action cb) {
            instance.StartCoroutine(wait(seconds, cb));
        }

        public static void setAssetBundleLoader(AssetBundleManager manager) {
            assetBundleLoader = manager;
        }

        private static IEnumerator wait(float seconds, Action cb) {
            yield return new WaitForSeconds(seconds);
            cb();
        }

        private void Update() {
            queue.check();
            if (assetBundleLoader != null) {
                assetBundleLoader.onUpdate();
            }
        }
    }
}

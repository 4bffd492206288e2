/*
 * Tracks the load lifecycle of one asset bundle. Callers register through addCallbacks, which
 * records the requesting parent and, on the first request, starts loading the listed dependencies
 * through the loader before loading the bundle itself. The load is chosen by deploy type and
 * platform, and this object is then queued with the loader. The loader polls checkLoad until the
 * web or file request finishes, and setFinished hands the bundle or error to every waiting
 * callback. Holders are counted by parent name in parentDependencies, which decides when unload
 * actually releases the bundle, its on-demand resource and its own hold on each dependency.
 */
namespace NativeComm.assets {
  using System.Collections.Generic;

  internal class AssetBundleInfo {
    private readonly AssetBundleLoader bundleLoader;
    private readonly AssetBundleMeta meta;
    private readonly AssetBundleManifestInfo manifestInfo;

    private UnityEngine.AssetBundle bundle;
    /// <summary>
    /// Keys are parent bundle names, or ".." for a request with no parent. The values are never
    /// read; the key set serves as the set of current holders.
    /// </summary>
    private readonly Dictionary<string, bool> parentDependencies;

    /// <summary>
    /// Completion callbacks still waiting. It is null when none are waiting and is reset to null
    /// once setFinished has invoked them.
    /// </summary>
    private List<System.Action<System.Exception>> loadedCBs;
    private List<AssetBundleProgress> progressCBs;

    /// <summary>
    /// Set when a request starts a load and cleared by setFinished, so later requests only add
    /// callbacks and never start a second load.
    /// </summary>
    private bool inLoading;

    /// <summary>
    /// checkLoad tests this web request before localReq, and each is cleared once its load is
    /// finished.
    /// </summary>
    private UnityEngine.WWW wwwReq;
    private UnityEngine.AssetBundleCreateRequest localReq; 

    /// <summary>
    /// Set once an on-demand resource has been fetched. It makes unload release that resource and
    /// lets a reload reuse onDemandPath without asking again.
    /// </summary>
    private bool mustUnloadOnDemandResource;
    private string onDemandPath;
    private bool noProgressReport;
    /// <summary>
    /// Marks a bundle that counts as loaded without holding an AssetBundle, either because a
    /// request listed it as ignored or because its deploy type is LOAD_TYPE_NONE.
    /// </summary>
    private bool isNoneLoaded;
    /// <summary>
    /// Set by loadDependencies, so unload releases dependencies only when this bundle actually
    /// requested them.
    /// </summary>
    private bool dependenciesRequested;

    public AssetBundleInfo(AssetBundleLoader bundleLoader, AssetBundleMeta meta, AssetBundleManifestInfo manifestInfo) {
      this.bundleLoader = bundleLoader;
      this.meta = meta;
      this.manifestInfo = manifestInfo;

      parentDependencies = new Dictionary<string, bool>();
    }

    /// <summary>
    /// Without force, this removes one holder and returns false while others remain. With holders
    /// "A" and "B", unloading via A leaves B and returns false, and only the later unload via B
    /// releases anything. With force, the holder set is left as it is and the release happens at
    /// once. Returns true when resources were released.
    /// </summary>
    public virtual bool unload(AssetBundleInfo parent, bool force) {
      string dependencyName = getDependencyName(parent);

      if (!force) {
        if (!parentDependencies.ContainsKey(dependencyName)) {
          // Unloading through a parent that never requested this bundle is treated as a usage
          // error.
          throw new System.Exception("'" + meta.name + "' has not been loaded via dep path: " + dependencyName);
        }
        parentDependencies.Remove(dependencyName);
        if (parentDependencies.Count > 0) { 
          return false;
        }
      }
        
      if (mustUnloadOnDemandResource) {
        mustUnloadOnDemandResource = false;
        onDemandPath = null;
        getLoader().getCore().getMisc().unloadOnDemandAsset(getOnDemandTag(), meta.isPatch);
      }

      if (bundle != null) {
        // The true argument makes Unity also destroy objects already loaded from this bundle.
        bundle.Unload(true);
        bundle = null;
      }
      // Clearing this makes a later request load the bundle again instead of succeeding at once.
      isNoneLoaded = false;


      // Unloading releases this bundle's hold on each of its dependencies, which may cascade. A
      // bundle skipped by the ignore list never asked for them.
      string[] dependencies = manifestInfo.getDependencies(meta);
      if (dependencies != null && dependenciesRequested) {
        foreach (string dd in dependencies) {
          AssetBundleMeta d = new AssetBundleMeta(dd);
          // Passing this as parent matches the holder name recorded when loadDependencies
          // requested the dependency with this as parent.
          bundleLoader.unload(d.name, this, false);        
        }
      }
      return true;
    }

    public UnityEngine.AssetBundle getAssetBundle() {
      return bundle;
    }

    public AssetBundleMeta getAssetBundleMeta() {
      return meta;
    }

    /// <summary>
    /// Registers a holder and a completion callback. If the bundle is already available, the
    /// callback fires synchronously with null and no load starts. Otherwise the callbacks are
    /// queued, and a load begins only if none is running. The parent is recorded first, so even the
    /// synchronous path counts as a hold that unload must later release.
    /// </summary>
    public void addCallbacks(System.Action<System.Exception> loaded, AssetBundleProgress progress, string variant, 
                string lang, string country, AssetBundleInfo parent, List<string> ignoreDependencyBundles) {
      parentDependencies[getDependencyName(parent)] = true;
      // Once any request lists this bundle as ignored, it is treated as loaded without being
      // fetched.
      if (ignoreDependencyBundles != null && ignoreDependencyBundles.Contains(meta.name)) {
        isNoneLoaded = true;
      }
      if (loaded != null) {
        if (bundle != null || isNoneLoaded) {
          loaded(null);
          return;
        } 
        if (loadedCBs == null) {
          loadedCBs = new List<System.Action<System.Exception>>();  
        }
        loadedCBs.Add(loaded);
      } else {
        // With no completion callback, an already available bundle needs nothing more.
        if (bundle != null || isNoneLoaded) {
          return;
        }
      }

      if (progress != null) {
        if (progressCBs == null) {
          progressCBs = new List<AssetBundleProgress>();   
        }
        progressCBs.Add(progress);
      }
      if (!inLoading) {
        inLoading = true;
        load(variant, lang, country, progress, ignoreDependencyBundles);
      }
    }

    /// <summary>
    /// ".." stands for a top-level request, which keeps a root holder apart from dependency holders
    /// in parentDependencies.
    /// </summary>
    private string getDependencyName(AssetBundleInfo parent) {
      if (parent == null) {
        return "..";
      } else {
        return parent.meta.name;
      }
    }

    protected void setProgress(int progress) {
      if (progressCBs != null) {
        foreach (AssetBundleProgress cb in progressCBs) {
          cb.updateProgress(progress);
        }
      }
    }

    /// <summary>
    /// Delivers the same error to every waiting callback, then drops both callback lists so that
    /// later requests start fresh. On failure the bundle is null, so a later addCallbacks starts a
    /// new load.
    /// </summary>
    protected void setFinished(UnityEngine.AssetBundle bundle, System.Exception error) {
      this.bundle = bundle;
      inLoading = false;
      if (loadedCBs != null) {
        foreach (System.Action<System.Exception> cb in loadedCBs) {
          cb(error);  
        }
        loadedCBs = null;
      }
      progressCBs = null;
    }

    /// <summary>
    /// A bundle with dependencies waits until all of them have loaded; without dependencies it
    /// loads at once.
    /// </summary>
    protected virtual void load(string variant, string lang, string country, AssetBundleProgress progress, 
        List<string> ignoreDependencyBundles) {
      string[] deps = manifestInfo.getDependencies(meta);
      if (deps != null && deps.Length > 0) {
        loadDependencies(deps, variant, lang, country, progress, ignoreDependencyBundles);
      } else {
        loadBundle();  
      }
    }

    /// <summary>
    /// Requests every dependency, with this as parent, and counts the completions. With three
    /// dependencies the count goes 0, 1, 2, 3, and the third success calls loadBundle. The first
    /// error sets the count to -1, so later callbacks are ignored and the failure is reported only
    /// once.
    /// </summary>
    private void loadDependencies(string[] deps, string variant, string lang, string country, 
                AssetBundleProgress progress, List<string> ignoreDependencyBundles) {
      // { state, totalDeps}; Not a class to avoid garbage collection
      int[] state = new int[] {0, deps.Length}; 
      dependenciesRequested = true;

      foreach (string dd in deps) {
        AssetBundleMeta d = new AssetBundleMeta(dd);
        // Each dependency gets its own progress object built from the caller's.
        AssetBundleProgress childProgress = progress != null ? new AssetBundleProgress(progress) : null;
        bundleLoader.loadInternal(d.name, ignoreDependencyBundles, variant, lang, country, childProgress, 
                  (UnityEngine.AssetBundle a, System.Exception error) => {
          if (state[0] == -1) {
            return; // It has already broken
          }
          if (error != null) {
            state[0] = -1;
            setFinished(null, error);
            return;
          }
          state[0]++;
          if (state[0] == state[1]) {
            loadBundle();
          }
        }, this);
      }
    }

    /// <summary>
    /// Dispatches on deploy type. Anything other than web, on-demand or none is loaded from local
    /// storage according to the platform.
    /// </summary>
    private void loadBundle() {
      if (meta.deployType == AssetBundleMeta.LOAD_TYPE_WEB) {
        loadBundleWeb();
      } else if (meta.deployType == AssetBundleMeta.LOAD_TYPE_DEMAND) {
        loadBundleOnDemand();
      } else if (meta.deployType == AssetBundleMeta.LOAD_TYPE_NONE) {
        isNoneLoaded = true;
        setFinished(null, null);
      } else {
        loadBundleInternal();
      }
    }

    /// <summary>
    /// Builds the platform-specific file request and queues it. Paths and file naming differ per
    /// platform, and the CRC is passed where the call takes one.
    /// </summary>
    private void loadBundleInternal() {
      NComm.Platform platform = getPlatform();    
      switch (platform) {
        case NComm.Platform.Android:
          // For android, AssetBundleCreateRequest is not working, use WWW:
          wwwReq = new UnityEngine.WWW(getStreamingAssetsABPath() + "/" + meta.fullNameWithHash);
          // Progress from this WWW request is not reported to progress callbacks.
          noProgressReport = true;
          addToQueue();
          break;
        case NComm.Platform.iOS:
          localReq = UnityEngine.AssetBundle.LoadFromFileAsync("res://" + meta.fullName + "_" + meta.tag, meta.crc);
          addToQueue();
          break;
        case NComm.Platform.WSA:
          string bundleFileName = (meta.tag != null) ? 
            meta.name + "." + meta.tag + ".bundle" : meta.name + ".bundle";
          localReq = UnityEngine.AssetBundle.LoadFromFileAsync(getStreamingAssetsABPath() + "/" + bundleFileName, meta.crc);       
          addToQueue();
          break;
        case NComm.Platform.ThirdParty:
          // On web builds, the bundle is fetched through Unity's cache, keyed by the manifest
          // hash.
          if (getLoader().getCore().isPlatformWeb()) {
            wwwReq = UnityEngine.WWW.LoadFromCacheOrDownload(
                getStreamingAssetsABPath() + "/" + meta.fullNameWithHash, 
                manifestInfo.getAssetBundleHash(meta), 
                meta.crc);
            addToQueue();
          } else {
            localReq = UnityEngine.AssetBundle.LoadFromFileAsync(
                getStreamingAssetsABPath() + "/" + meta.fullNameWithHash, meta.crc);
            addToQueue();
          }
          break;
        case NComm.Platform.Other:
          // Reads from the generated bundles folder for the editor target platform, which must be
          // set or getGeneratedBundlesPlatformPath throws.
          localReq = UnityEngine.AssetBundle.LoadFromFileAsync(getGeneratedBundlesPlatformPath() + "/" + 
            meta.fullNameWithHash);
          addToQueue();
          break;
        default:
          localReq = UnityEngine.AssetBundle.LoadFromFileAsync(getStreamingAssetsABPath() + "/" + meta.fullNameWithHash, 
            meta.crc);
          addToQueue();
          break;
      }
    }

    private void loadBundleOnDemand() {
      if (mustUnloadOnDemandResource) {  // It was already loaded, don't call the onDemandAsset request again
        loadOnDemandBundle(onDemandPath);
        return;
      }
      // Progress values are passed on to the registered progress callbacks. A non-null path means
      // success; a null path turns the error text into an exception.
      getLoader().getCore().getMisc().loadOnDemandAsset(getOnDemandTag(), meta.isPatch, (int progress) => {
        setProgress(progress);
      }, (string path, string error) => {
        if (path != null) {
          mustUnloadOnDemandResource = true;
          this.onDemandPath = path;
          loadOnDemandBundle(path);
        } else { // Finish with error
          setFinished(null, new System.Exception("Could not load resource. " + error));
        }
      });
    }

    private void loadOnDemandBundle(string path) {
      NComm.Platform platform = getPlatform();
      if (platform == NComm.Platform.iOS) {
        path = "res://" + path;
      }
      localReq = UnityEngine.AssetBundle.LoadFromFileAsync(path, meta.crc);
      addToQueue();
    }

    /// <summary>
    /// The URL is the manifest's base URL plus the hashed name. The hash and CRC let Unity reuse a
    /// cached copy.
    /// </summary>
    private void loadBundleWeb() {
      wwwReq = UnityEngine.WWW.LoadFromCacheOrDownload(manifestInfo.getBundlesBaseUrl() + "/" + 
          meta.fullNameWithHash, manifestInfo.getAssetBundleHash(meta), meta.crc);
      addToQueue();        
    }

    /// <summary>
    /// The same tag is used both to request and to release the on-demand resource.
    /// </summary>
    private string getOnDemandTag() {
      return meta.fullName + "_" + meta.tag;
    }

    /// <summary>
    /// Polled by the loader. It returns false while a request is still running, and true once a
    /// request has finished or when none is pending. Progress is reported as round(progress * 100),
    /// so 0.456 gives 46. Each finished request is cleared, so a later call returns true without
    /// calling setFinished again.
    /// </summary>
    public virtual bool checkLoad() {
      if (wwwReq != null) {
        if (!wwwReq.isDone) {
          if (!noProgressReport) {
            setProgress(System.Convert.ToInt32(System.Math.Round(wwwReq.progress * 100)));
          }
          return false;
        }
        if (wwwReq.assetBundle != null) {
          setFinished(wwwReq.assetBundle, null);
        } else {
          setFinished(null, new System.Exception("Could not load AssetBundle '" + meta.fullName + "'. Error: " + 
            wwwReq.error));
        }
        // Disposed only after its bundle has been handed to setFinished.
        wwwReq.Dispose();
        wwwReq = null;
        noProgressReport = false;
      } else if (localReq != null) {
        if (!localReq.isDone) {
            return false;
        }
        if (localReq.assetBundle != null) {
          setFinished(localReq.assetBundle, null);
        } else {
          setFinished(null, new System.Exception("Could not load internal AssetBundle '" + meta.fullName + "'"));
        }
        localReq = null;
      }
      return true;
    }

    protected void addToQueue() {
      bundleLoader.addToQueue(this);
    }

    protected AssetBundleLoader getLoader() {
      return bundleLoader;
    }

    protected string getGeneratedBundlesPlatformPath() {
      string platform = bundleLoader.getCore().getEditorTargetPlatform();
      if (platform == null) {
        throw new System.Exception("EditorTargetPlatform not set. If want to test the AssetBundles in the editor call Core::setEditorTargetPlatform before initCore()");
      }
      return AssetBundleMeta.getGeneratedAssetBundlesPath() + "/" + platform;
    }

    protected string getStreamingAssetsABPath() {
      return UnityEngine.Application.streamingAssetsPath + "/" + AssetBundleMeta.AB_DATA_PATH_NAME;
    }

    protected NComm.Platform getPlatform() {
      return getLoader().getCore().getPlatform();
    }
  }
}

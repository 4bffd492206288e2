/*
 * Loads the Unity asset bundle manifest and a metadata map of every bundle, as a special bundle
 * info that the loader waits on before resolving any bundle. On Platform.Other it loads the
 * generated manifest bundle from disk and builds the metadata from the manifest itself. Android
 * reads a metadata JSON file through WWW, iOS and WSA read it through Misc.loadAssetData, and
 * other platforms read it from Resources. After the JSON is parsed, the manifest bundle is loaded.
 * checkLoad is a staged poll: each stage clears its request field and starts the next. It returns
 * false while work remains and true once setFinished has been called with the manifest bundle or
 * an error.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using fastJSON;
using static NativeComm.NComm;

namespace NativeComm.assets
{

    /// <summary>
    /// This is based on AssetBundleInfo. We want to load the first dependency - the manifest and
    /// create a meta map of all asset bundles that exist plus be able to unload manifest.
    /// Each platform has its own way of loading manifest and meta
    /// </summary>
    class AssetBundleManifestInfo : AssetBundleInfo
    {
        /// <summary>
        /// Keyed by fullName (name plus variant, lang and country, without hash), which is how the
        /// JSON keys and manifest names are parsed.
        /// </summary>
        private Dictionary<string, AssetBundleMeta> manifestMeta;
        /// <summary>
        /// Each request field below holds one in-flight step. checkLoad polls whichever is non-null
        /// and nulls it when the step completes.
        /// </summary>
        private WWW wwwManifestMetaReq;
        private ResourceRequest bundleReq;
        private ResourceRequest manifestMetaReq;
        private AssetBundleCreateRequest bundleCreateReq;
        /// <summary>
        /// Holds the manifest bundle between its creation and its asset load. It becomes the
        /// finished result on success and is unloaded when the manifest asset is missing.
        /// </summary>
        private AssetBundle tmpBundle;
        private AssetBundleRequest manifestReq;
        private AssetBundleManifest manifest;
        private string bundlesBaseUrl;
        private string qualityTag;

        public AssetBundleManifestInfo(AssetBundleLoader loader) : base(loader, null, null)
        { }

        /// <summary>
        /// Since the manifest bundle is loaded first, we can get the asset bundle hash at any time
        /// </summary>
        /// <param name="meta"></param>
        public Hash128 getAssetBundleHash(AssetBundleMeta meta)
        {
            // Valid only after the manifest asset has loaded; before that manifest is null.
            return manifest.GetAssetBundleHash(meta.fullNameWithHash);
        }

        /// <summary>
        /// The base URL to use to store and fetch asset bundles from the internet
        /// </summary>
        public string getBundlesBaseUrl()
        {
            return bundlesBaseUrl;
        }

        public string getQualityTag()
        {
            // On Platform.Other the metadata comes from createManifestMeta, so qualityTag stays
            // null there.
            if (manifestMeta == null)
            {
                throw new Exception("ManifestMeta has not been loaded yet.");
            }

            return qualityTag;
        }

        public override bool unload(AssetBundleInfo parent, bool force)
        {
            // Metadata and manifest are cleared only when the base unload reports that it actually
            // unloaded.
            if (base.unload(parent, force))
            {
                manifestMeta = null;
                manifest = null;
                return true;
            }
            return false;
        }

        public Dictionary<string, AssetBundleMeta> getManifestMeta()
        {
            return manifestMeta;
        }

        public string[] getDependencies(AssetBundleMeta meta)
        {
            return manifest.GetDirectDependencies(meta.fullNameWithHash);
        }

        private string getGeneratedManifestBundlePath()
        {
            return getGeneratedBundlesPlatformPath() + "/" + getLoader().getCore().getEditorTargetPlatform();
        }

        private void startManifestLoad()
        {
            // On Platform.Other the bundle is read straight from the generated build output.
            // Elsewhere its bytes are stored as a TextAsset in Resources and turned into a bundle
            // later in checkLoad.
            if (getPlatform() == Platform.Other)
            {
                bundleCreateReq = AssetBundle.LoadFromFileAsync(getGeneratedManifestBundlePath());
            }
            else
            {
                bundleReq = Resources.LoadAsync<TextAsset>(AssetBundleMeta.MANIFEST_NAME);
            }
        }
        /// <summary>
        /// For android, the manifest meta data file is stored in StreamingAssets folder, so use WWW to load it.
        /// For iOS and WSA, it is loaded via Misc.loadAssetData.
        /// For all else, we use Resources to load it, be it from app resources, cached remote bundle, or an editor generated bundle
        /// </summary>
        private void startManifestMetaLoad()
        {

            Platform platform = getPlatform();

            switch (platform)
            {
                case Platform.Android: // load with WWW b/c located in StreamingAssets folder that is not supported with Resources - BOOO

                    wwwManifestMetaReq = new WWW(getManifestMetaPathInStreamingAssets());
                    addToQueue();
                    break;
                case Platform.iOS:
                case Platform.WSA:  
                    // WSA uses a fixed packaged path, while iOS passes the bare metadata name.
                    string metajsonPath=platform==Platform.WSA ? getManifestMetaPathInStreamingAssetsWSA() : AssetBundleMeta.MANIFEST_META_NAME;
                    getLoader().getCore().getMisc().loadAssetData(metajsonPath, true, new Action<System.Object>((System.Object o) =>
                    {

                        string data = (string)o;
                        if (data == null || data.Length == 0)
                        {
                            setFinished(null, new Exception("Error loading manifest meta data via Misc.loadAssetData"));
                            return;
                        }
                        try
                        {
                            Dictionary<string, object> d = (Dictionary<string, object>)JSON.Instance.Parse(data);
                            parseManifestMeta(d);
                            // The manifest load starts before queueing, so checkLoad finds
                            // bundleReq or bundleCreateReq already set.
                            startManifestLoad();
                            addToQueue();
                        }
                        catch (Exception ex1)
                        {
                            setFinished(null, ex1);
                        }
                    }));
                
                    break;
                default:
                    manifestMetaReq = Resources.LoadAsync<TextAsset>(AssetBundleMeta.MANIFEST_META_NAME);
                    addToQueue();
                    break;
            }
        }

        /// <summary>
        /// The variant, lang, country, progress and dependency arguments are not used; the manifest
        /// has a single form. On Platform.Other no metadata file is read, because
        /// createManifestMeta builds it after the manifest loads.
        /// </summary>
        protected override void load(string variant, string lang, string country, AssetBundleProgress progress, List<string> ignoreDependencyBundles)
        {
            if (getPlatform() == Platform.Other)
            {
                startManifestLoad();
                addToQueue();
                return;
            }
            startManifestMetaLoad();
        }

        private string getManifestMetaPathInStreamingAssets()
        {
            return getStreamingAssetsABPath() + "/" + AssetBundleMeta.MANIFEST_META_NAME + ".json";
        }

        private string getManifestMetaPathInStreamingAssetsWSA()
        {
            return "ms-appx:///Data/StreamingAssets/ab_data/ab_manifest_meta.json";
        }

        /// <summary>
        /// Return true when done
        /// </summary>
        public override bool checkLoad()
        {
            // Stages run in this order: metadata via WWW or Resources, manifest bytes from
            // Resources, bundle creation, then manifest asset. A stage that fails calls
            // setFinished and returns true, or falls through past the empty later stages to the
            // final return.
            if (wwwManifestMetaReq != null)
            {
                if (!wwwManifestMetaReq.isDone)
                {
                    return false;
                }

                // The text is read before Dispose releases the request.
                string data = wwwManifestMetaReq.text;
                wwwManifestMetaReq.Dispose();
                wwwManifestMetaReq = null;
                if (data == null || data.Length == 0)
                {
                    setFinished(null, new Exception("Error loading manifest meta data via WWW"));
                    return true;
                }
                try
                {
                    Dictionary<string, object> d = (Dictionary<string, object>)JSON.Instance.Parse(data);
                    parseManifestMeta(d);
                    // Returns false so the manifest stage started here is polled on later updates
                    // by the same queued entry.
                    startManifestLoad();
                    return false;
                }
                catch (Exception ex1)
                {
                    setFinished(null, ex1);
                    return true;
                }
            }

            if (manifestMetaReq != null)
            {
                if (!manifestMetaReq.isDone)
                {
                    return false;
                }

                TextAsset textAsset = (TextAsset)manifestMetaReq.asset;
                
                manifestMetaReq = null;

                // Any failure reports through setFinished and releases the TextAsset if one was
                // loaded.
                if (textAsset == null || textAsset.text == null || textAsset.text.Length == 0)
                {
                    setFinished(null, new Exception("Error loading manifest meta data"));
                    if (textAsset != null)
                    {
                        Resources.UnloadAsset(textAsset);
                    }
                    return true;
                }
                
                try
                {
                    Dictionary<string, object> d = (Dictionary<string, object>)JSON.Instance.Parse(textAsset.text);
                    parseManifestMeta(d);
                    startManifestLoad();
                    return false;
                }
                catch (Exception ex1)
                {
                    setFinished(null, ex1);
                    return true;
                }
                finally
                {
                    // Runs after parsing succeeds or fails. The parsed text is already held in the
                    // dictionary, so the asset is no longer needed.
                    Resources.UnloadAsset(textAsset);
                    
                }
            }

            if (bundleReq != null)
            {
                if (!bundleReq.isDone)
                {
                    return false;
                }

                TextAsset textAsset = (TextAsset)bundleReq.asset;
                bundleReq = null;

                // On failure there is no return here. Execution falls through the later checks,
                // whose fields are null, to the final return true.
                if (textAsset == null || textAsset.bytes == null || textAsset.bytes.Length == 0)
                {
                    setFinished(null, new Exception("Error loading manifest bytes"));
                    if (textAsset != null)
                    {
                        Resources.UnloadAsset(textAsset);
					}
                    
                }
                else
                {
                    bundleCreateReq = AssetBundle.LoadFromMemoryAsync(textAsset.bytes);
                    // The TextAsset is released right after the bundle creation starts.
                    Resources.UnloadAsset(textAsset);
                    return false;
                }
            }

            if (bundleCreateReq != null)
            {
                if (!bundleCreateReq.isDone)
                {
                    return false;
                }

                tmpBundle = bundleCreateReq.assetBundle;
                bundleCreateReq = null;

                if (tmpBundle == null)
                {
                    setFinished(null, new Exception("Error loading manifest bundle"));
                }
                else
                {
                    // "assetbundlemanifest" is the name Unity gives the AssetBundleManifest object
                    // inside a build's manifest bundle.
                    manifestReq = tmpBundle.LoadAssetAsync<AssetBundleManifest>("assetbundlemanifest");
                    return false;
                }
            }

            if (manifestReq != null)
            {
                if (!manifestReq.isDone)
                {
                    return false;
                }

                manifest = (AssetBundleManifest)manifestReq.asset;
                manifestReq = null;

                if (manifest == null)
                {
                    // Unload(true) also releases any objects loaded from the bundle before the
                    // error is reported.
                    tmpBundle.Unload(true);
                    setFinished(null, new Exception("Error loading manifest bundle asset"));
                }
                else
                {
                    // Only Platform.Other lacks parsed metadata at this point; the other platforms
                    // parsed JSON before loading the manifest.
                    if (getPlatform() == Platform.Other)
                    {
                        createManifestMeta();

                    }
                    setFinished(tmpBundle, null);
                }
                tmpBundle = null;
            }

            // Reached when the last stage has finished or a failure fell through.
            return true;
        }

        /// <summary>
        /// Two special keys carry the bundle base URL and the quality tag. Every other value must
        /// be a dictionary with a string ltype entry; otherwise a cast or missing-key exception
        /// propagates to the caller's catch. isPatch depends only on whether the patch key is
        /// present, not on its value.
        /// </summary>
        private void parseManifestMeta(Dictionary<string, object> data)
        {
            manifestMeta = new Dictionary<string, AssetBundleMeta>();
            foreach (KeyValuePair<string, object> kv in data)
            {
                if (kv.Key == "..URL")
                {
                    bundlesBaseUrl = (string)kv.Value;
                    continue;
                }

                if (kv.Key == "..QT")
                {
                    qualityTag = (string)kv.Value;
                    continue;
                }

                Dictionary<string, object> meta = (Dictionary<string, object>)kv.Value;

                // crc may be in a few different formats (long, uint, etc...) so use object for retrieval...
                object crcObj;
                // A missing crc stays 0. Convert.ToUInt32 throws OverflowException for
                // out-of-range values such as a negative long. Any type other than ulong, uint or
                // long is cast to int and throws InvalidCastException otherwise.
                uint crc = 0;
                if (meta.TryGetValue("crc", out crcObj))
                {
                    if (crcObj is ulong)
                    {
                        crc = Convert.ToUInt32((ulong)crcObj);
                    } else if (crcObj is uint)
                    {
                        crc = (uint)crcObj;
                    } else if (crcObj is long)
                    {
                        crc = Convert.ToUInt32((long)crcObj);
                    } else
                    {
                        crc = Convert.ToUInt32((int)crcObj);
                    }
                }

                object tagObj;
                string tag = null;
                if (meta.TryGetValue("tag", out tagObj))
                {
                    tag = (string)tagObj;
                }

                // The key is parsed by the single-argument AssetBundleMeta constructor, so a key
                // with a 32-character hash yields a fullName without the hash.
                AssetBundleMeta bMeta = new AssetBundleMeta(kv.Key, (string)meta[AssetBundleMeta.LOAD_TYPE_KEY], meta.ContainsKey(AssetBundleMeta.LOAD_PATCH_KEY), crc, tag);
                manifestMeta[bMeta.fullName] = bMeta;
            }
        }

        /// <summary>
        /// Used only when running from editor and not from app bundle - only gets called once when trying to load an asset bundle
        /// </summary>
        private void createManifestMeta()
        {
            // Every bundle listed in the manifest gets the internal load type, no patch flag, crc
            // 0 and no tag.
            manifestMeta = new Dictionary<string, AssetBundleMeta>();
            foreach (string s in manifest.GetAllAssetBundles())
            {
                AssetBundleMeta bMeta = new AssetBundleMeta(s, AssetBundleMeta.LOAD_TYPE_INTERNAL, false, 0, null);
                manifestMeta[bMeta.fullName] = bMeta;
            }
        }
    }
}

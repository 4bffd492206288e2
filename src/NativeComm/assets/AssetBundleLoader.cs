/*
 * Resolves a requested bundle name, with a variant, language and country, against the manifest
 * metadata, and hands the actual loading to per-bundle info objects that it caches by bare name. A
 * request flows from the load overloads, which fill in defaults, to loadInternal, which applies
 * any overrides. loadInternal then calls loadManifest, which creates one shared manifest info
 * object lazily and waits on it, then resolveBundle, which picks the metadata, and finally the
 * info object's addCallbacks. Info objects registered through addToQueue are polled by onUpdate
 * until their checkLoad reports completion. Overrides come from a JSON settings file that is read
 * only on Platform.Other.
 */
using fastJSON;
using System;
using System.Collections.Generic;
using NativeComm.core;
using static NativeComm.NComm;
using UnityEngine;
using WSA.util;

namespace NativeComm.assets
{
    class AssetBundleLoader
    {
        private readonly BaseCore core;
        private string defaultVariant;
        private string defaultLang;
        private string defaultCountry;
        private string overrideVariant;
        private string overrideLang;
        private string overrideCountry;
        /// <summary>
        /// Keyed by the bare bundle name (meta.name), not the full name, so only one
        /// variant/lang/country of a name is cached at a time. A later request for the same name
        /// with a different variant gets the cached entry back.
        /// </summary>
        private readonly Dictionary<string, AssetBundleInfo> bundleInfo;
        /// <summary>
        /// Created on the first load and shared by every later load. Its metadata map is what
        /// resolveBundle searches.
        /// </summary>
        private AssetBundleManifestInfo manifestInfo;
        /// <summary>
        /// Null when nothing is pending. onUpdate sets it back to null once every entry has
        /// finished.
        /// </summary>
        private List<AssetBundleInfo> loadRegister;

        public AssetBundleLoader(BaseCore core)
        {
            this.core = core;
            bundleInfo = new Dictionary<string, AssetBundleInfo>();
            if (core.getPlatform() == Platform.Other)
            {
                loadOverrides();
            }
        }

        public string getQualityTag()
        {
            // Null until the first load creates the manifest info. After that, the manifest's
            // getQualityTag throws until its metadata has been parsed.
            return manifestInfo == null ? null : manifestInfo.getQualityTag();
        }

        private void loadOverrides()
        {
            string path = Application.dataPath + "/asset_bundle_settings.json";
            BGTask.readStorage(path, false, null, (string data) =>
            {
                // A missing or empty settings file leaves all three overrides null, so the
                // requested values are used unchanged.
                if (data == null || data.Length == 0) return;
                try
                {
                    Dictionary<string, object> d = (Dictionary<string, object>)JSON.Instance.Parse(data);
                    if (isOverrideEnabled(d))
                    {
                        overrideVariant = getOverrideValue(d, "ov_");
                        overrideLang = getOverrideValue(d, "ol_");
                        overrideCountry = getOverrideValue(d, "oc_");
                    }
                }
                catch (Exception)
                {
                    // Failed parsing these... doesn't matter much... ignore.
                }
            });
        }

        /// <summary>
        /// The key is "over_" followed by the editor target platform string, and the stored value
        /// must stringify to "1" for overrides to apply.
        /// </summary>
        private bool isOverrideEnabled(Dictionary<string, object> d)
        {
            object r;
            return d.TryGetValue("over_" + core.getEditorTargetPlatform(), out r) && r.ToString() == "1";
        }

        private string getOverrideValue(Dictionary<string, object> d, string partialKey)
        {
            object r;
            // A non-string value throws InvalidCastException before the field is assigned. The
            // catch in loadOverrides swallows it, which also skips any overrides after that one.
            return d.TryGetValue(partialKey + core.getEditorTargetPlatform(), out r) ? (string)r : null;
        }

        public BaseCore getCore()
        {
            return core;
        }

        public string getDefaultVariant()
        {
            return defaultVariant;
        }

        public string getDefaultLang()
        {
            return defaultLang;
        }

        public string getDefaultCountry()
        {
            return defaultCountry;
        }

        public void setDefaults(string variant, string lang, string country)
        {
            defaultVariant = variant;
            defaultLang = lang;
            defaultCountry = country;
        }

        public void load(string name, List<string> ignoreDependencyBundles, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
        {
            load(name, ignoreDependencyBundles, defaultVariant, defaultLang, defaultCountry, onProgress, onFinished);
        }

        public void load(string name, List<string> ignoreDependencyBundles, string variant, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
        {
            load(name, ignoreDependencyBundles, variant, defaultLang, defaultCountry, onProgress, onFinished);
        }

        public void load(string name, List<string> ignoreDependencyBundles, string variant, string lang, string country, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
        {
            // A fresh progress object per top-level request; its shared list combines the progress
            // of this bundle and whatever else reports into it. onProgress must be non-null
            // because it is invoked on every change.
            AssetBundleProgress p = new AssetBundleProgress((int pr) =>
            {
                onProgress(pr);
            });

            // A null parent marks this as a top-level request rather than a dependency.
            loadInternal(name, ignoreDependencyBundles, variant, lang, country, p, onFinished, null);
        }

        public void unload(string name, AssetBundleInfo parent, bool force)
        {
            AssetBundleInfo info;
            // The entry leaves the cache only when the info's unload returns true; otherwise it
            // stays and later loads reuse it.
            if (bundleInfo.TryGetValue(name, out info) && info.unload(parent, force))
                // first remove it from our list of current bundles loaded now that it's unloaded
                bundleInfo.Remove(name);
        }

        public void loadInternal(string name, List<string> ignoreDependencyBundles, string variant, string lang, string country, AssetBundleProgress progress, Action<AssetBundle, Exception> onFinished, AssetBundleInfo parent)
        {
            // Overrides win over explicit arguments as well as defaults, so a caller cannot
            // request another variant while one is set.
            if (overrideVariant != null)
            {
                variant = overrideVariant;
            }

            if (overrideLang != null)
            {
                lang = overrideLang;
            }

            if (overrideCountry != null)
            {
                country = overrideCountry;
            }

            // Resolution needs the manifest metadata, so every load waits on the manifest first,
            // even when the bundle is already cached.
            loadManifest((Exception ex) =>
            {
                if (ex == null)
                {
                    // Besides returning the info, resolveBundle caches a newly created one under
                    // the bundle name.
                    AssetBundleInfo bInfo = resolveBundle(name, variant, lang, country);
                    if (bInfo == null)
                    {
                        onFinished(null, new Exception("Could not resolve asset bundle"));
                        return;
                    }

                    // The resolved variant, lang and country are forwarded, so dependencies can be
                    // loaded with the same settings. On success the bundle is read from the info
                    // through getAssetBundle.
                    bInfo.addCallbacks((Exception error) =>
                    {
                        if (error != null)
                        {
                            onFinished(null, error);
                            return;
                        }

                        onFinished(bInfo.getAssetBundle(), null);
                    }, progress, variant, lang, country, parent, ignoreDependencyBundles);
                }
                else
                {
                    onFinished(null, ex);
                }
            });
        }

        /// <summary>
        /// Search order: a cached info by name, then the first metadata entry with this name that
        /// has no variant or matches variant, lang and country exactly. Failing that, candidates of
        /// the requested variant are preferred. If there are none, all candidates are narrowed to
        /// the alphabetically first variant. Lang and country then decide among them.
        /// </summary>
        private AssetBundleInfo resolveBundle(string name, string variant, string lang, string country)
        {
            // first check to see if this bundle is already loaded... if so, return it...
            AssetBundleInfo selectedAb;
            if (bundleInfo.TryGetValue(name, out selectedAb))
                return selectedAb;

            // look for all bundles with this name
            Dictionary<string, AssetBundleMeta> m = manifestInfo.getManifestMeta();
            List<AssetBundleMeta> matches = null;
            bool foundVariant = false;

            foreach (AssetBundleMeta meta in m.Values)
            {
                if (meta.name != name)
                    continue;

                // A metadata entry without a variant matches any requested variant.
                if (meta.variant == null ||
                    (meta.variant == variant && meta.lang == lang && meta.country == country))
                {
                    return initBundleInfoFromMeta(meta); // exact match...
                }
                else
                {
                    if (matches == null)
                    {
                        matches = new List<AssetBundleMeta>();
                    }
                    // The first entry with the requested variant discards everything collected
                    // before it, and from then on only that variant is kept. Example: request "hd"
                    // with entries sd-en, hd-en, sd-fr in that order gives [sd-en], then [hd-en];
                    // sd-fr is skipped.
                    if (meta.variant == variant && !foundVariant)
                    {
                        foundVariant = true;
                        matches.Clear();
                    }
                    else if (meta.variant != variant && foundVariant)
                    {
                        continue;
                    }

                    matches.Add(meta);
                }
            }

            // Still null means no metadata entry carries this name.
            if (matches == null)
            {
                return null;
            }

            if (foundVariant)
            {
                // find entry by best lang / country
                return filterAssetBundlesByLangAndCountry(matches, lang, country);
            }

            // A single candidate is used even though its lang and country did not match.
            if (matches.Count == 1)
            {
                return initBundleInfoFromMeta(matches[0]);
            }

            // get the first lexigraphical variant
            matches.Sort((AssetBundleMeta o1, AssetBundleMeta o2) =>
            {
                return o1.variant.CompareTo(o2.variant);
            });
            string firstVariant = matches[0].variant;
            List<AssetBundleMeta> filteredMatches = new List<AssetBundleMeta>();

            foreach (AssetBundleMeta meta in matches)
            {
                if (meta.variant == firstVariant)
                {
                    filteredMatches.Add(meta);
                }
            }

            return filterAssetBundlesByLangAndCountry(filteredMatches, lang, country);
        }

        /// <summary>
        /// Fallback chain: with no lang, take an unlocalized entry or "en" without a country.
        /// Otherwise take an exact lang and country match, then lang with no country, then a
        /// neutral entry. Returns null if nothing fits. Example: fr with CA, among fr_FR, fr and
        /// neutral, yields fr.
        /// </summary>
        private AssetBundleInfo filterAssetBundlesByLangAndCountry(List<AssetBundleMeta> variants, string lang, string country)
        {
            // A single candidate is returned without checking lang or country.
            if (variants.Count == 1)
            {
                return initBundleInfoFromMeta(variants[0]);
            }

            if (lang == null)
            {
                // find asset bundle without lang or country, else use the one bundle that is for specific lang = en and no country...
                foreach (AssetBundleMeta meta in variants)
                {
                    if (meta.lang == null || (meta.lang == "en" && meta.country == null))
                    {
                        return initBundleInfoFromMeta(meta);
                    }
                }

                return null;
            }

            if (country != null)
            {
                foreach (AssetBundleMeta meta in variants)
                {
                    if (meta.lang == lang && meta.country == country)
                    {
                        return initBundleInfoFromMeta(meta);
                    }
                }
            }

            foreach (AssetBundleMeta meta in variants)
            {
                if (meta.lang == lang && meta.country == null)
                {
                    return initBundleInfoFromMeta(meta);
                }
            }

            foreach (AssetBundleMeta meta in variants)
            {
                if (meta.lang == null && meta.country == null)
                {
                    return initBundleInfoFromMeta(meta);
                }
            }

            return null;
        }

        private AssetBundleInfo initBundleInfoFromMeta(AssetBundleMeta meta)
        {
            AssetBundleInfo info = new AssetBundleInfo(this, meta, manifestInfo);
            // Replaces any cached info under the same bare name.
            bundleInfo[meta.name] = info;
            return info;
        }

        private void loadManifest(Action<Exception> cb)
        {
            if (manifestInfo == null)
            {
                manifestInfo = new AssetBundleManifestInfo(this);
            }

            manifestInfo.addCallbacks(cb, null, null, null, null, null, null);
        }

        public void onUpdate()
        {
            if (loadRegister != null)
            {
                int c = loadRegister.Count;
                // When checkLoad returns true the entry is removed, and i and c are adjusted so
                // the entry shifted into slot i is not skipped.
                for (int i = 0; i < c; i++)
                {
                    if (loadRegister[i].checkLoad())
                    {
                        loadRegister.RemoveAt(i);
                        i--;
                        c = loadRegister.Count;
                    }
                }

                if (c == 0)
                {
                    loadRegister = null;
                }
            }
        }

        public void addToQueue(AssetBundleInfo info)
        {
            if (loadRegister == null)
            {
                loadRegister = new List<AssetBundleInfo>();
            }

            // Duplicates are not checked, so an info added twice is polled twice per update.
            loadRegister.Add(info);
        }
    }
}

using System;
using UnityEngine;

namespace NativeComm.assets
{
    /// <summary>
    /// Asset bundles are organized frequently by name, variants for low/medium/high quality, then by lang and country, you can have bundles with different
    /// languages and yet have the same exact name and variant so you can swap between different language files conditionally at runtime.
    /// 
    /// ab_d[/w] - AssetBundle downloaded from remote and custom deployed with special url to fetch it from
    /// ab_i - AssetBundle already downloaded with app install/download/update
    /// ab_m - AssetBundle manifest already included with app install/download/update
    /// ab_o - AssetBundle with cross language options
    /// 
    /// ab_i.variant-language_Country.hash.bundle
    /// 
    /// where a specific asset can be used for low/med/high quality settings, plus change application language and display region and beyond.
    /// These settings are chosen once at app startup and based on device quality setting / os language / os region settings. Each asset bundle unit
    /// must be an island - meaning it cannot rely on code outside of itself (except for UnityEngine classes since NativeComm library is already loaded by then).
    /// </summary>
    public class AssetBundleMeta
    {
        public const string AB_DATA_PATH_NAME = "ab_data";
        public const string MANIFEST_NAME = "ab_manifest";
        public const string MANIFEST_META_NAME = "ab_manifest_meta";
        public const string LOAD_TYPE_KEY = "ltype";
        public const string LOAD_PATCH_KEY = "patch";
        public const string LOAD_TYPE_INTERNAL = "i";
        public const string LOAD_TYPE_DEMAND = "d";
        public const string LOAD_TYPE_WEB = "w";
        public const string LOAD_TYPE_NONE = "n";

        public readonly string name;
        public readonly string hash;
        public readonly string variant;
        public readonly string lang;
        public readonly string country;
        public readonly string deployType;
        public readonly bool isPatch;
        public readonly uint crc;
        public readonly string tag;

        public static string getGeneratedAssetBundlesPath()
        {
            return Application.dataPath + "/../AssetBundles";
        }

        public string fullName
        {
            get
            {
                if (variant != null)
                {
                    if (lang != null)
                    {
                        // For example, name "ui", variant "hd", lang "en", country "US" gives
                        // "ui.hd-en_US".
                        return country != null ? name + '.' + variant + '-' + lang + '_' + country : name + '.' + variant + '-' + lang;
                    }

                    return name + '.' + variant;
                }

                return name;
            }
        }

        public string fullNameWithHash
        {
            get
            {
                // With a hash the form is name_hash, for example "ui_<32 chars>.hd-en". This
                // matches the hash form the parsing constructor accepts.
                string s = hash != null ? name + '_' + hash : name;

                if (variant != null)
                {
                    if (lang != null)
                    {
                        return country != null ? s + '.' + variant + '-' + lang + '_' + country : s + '.' + variant + '-' + lang;
                    }

                    return s + '.' + variant;
                }

                return s;
            }
        }

        public string manifestName
        {
            get { return fullName + ".manifest"; }
        }

        public AssetBundleMeta(string name, string hash, string variant, string lang, string country)
        {
            this.name = name;
            this.hash = hash;
            this.variant = variant;
            this.lang = lang;
            this.country = country;
        }

        public AssetBundleMeta(string bundleName, string deployType, bool isPatch, uint crc, string tag) : this(bundleName)
        {
            this.deployType = deployType;
            this.isPatch = isPatch;
            this.crc = crc;
            this.tag = tag;
        }

        /// <summary>
        /// This parses "name[_hash][.variant[-ll[_CC]]]". More than one dot throws, while other
        /// malformed parts are kept as they are.
        /// </summary>
        public AssetBundleMeta(string bundleName)
        {
            // must split into two parts by '.' first
            // then into 3 parts by '_' max - last one for hash if available (only when bundles are used from the cached
            // variant manifest meta and not in editor mode - included for completeness
            // then into 4 parts by '-' then '_' max

            string bName;
            string bVariant = null;
            string[] tmp = bundleName.Split('.');

            if (tmp.Length > 2)
            {
                throw new Exception("Could not parse bundle name. Must have 1 dot only in: " + bundleName);
            }

            if (tmp.Length == 2)
            {
                bName = tmp[0];
                bVariant = tmp[1];
            }
            else
            {
                bName = bundleName;
            }

            int i = bName.LastIndexOf('_');

            if (i == -1)
            {
                name = bName;
            } else
            {
                // The last underscore counts as a hash separator only when exactly 32 characters
                // follow it. "a_b" therefore keeps the name "a_b", and a leading underscore is
                // never split.
                if (i == 0 || bName.Length - i != 33) // 32 for md5 hash + 1 underscore
                {
                    name = bName;
                } else
                {
                    name = bName.Substring(0, i);
                    hash = bName.Substring(i + 1);
                }
            }

            if (bVariant == null)
            {
                return;
            }

            // break up variant by '-'
            tmp = bVariant.Split('-');

            // Lang and country are split out only for the exact form variant-ll or variant-ll_CC
            // with two-letter codes. Anything else, such as "hd-eng", stays one whole variant
            // string.
            if (tmp.Length != 2)
            {
                variant = bVariant;
                return;
            }

            string[] tmp2 = tmp[1].Split('_');

            if (tmp2.Length > 2)
            {
                variant = bVariant;
                return;
            }

            if (tmp2[0].Length != 2 || (tmp2.Length == 2 && tmp2[1].Length != 2))
            {
                variant = bVariant;
                return;
            }

            variant = tmp[0];
            lang = tmp2[0];

            if (tmp2.Length == 2)
            {
                country = tmp2[1];
            }
        }
    }
}

// Stand-in for the Unity engine's asset loading and web requests (UnityEngine): an asset bundle
// loads from its file, whose contents are not decoded; a manifest bundle's dependencies are read
// from the text manifest written beside it. WWW hands on to HttpClient (or reads a file: URL).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class CustomYieldInstruction : YieldInstruction
    {
        public virtual bool keepWaiting { get { return false; } }
    }

    public class TextAsset : Object
    {
        public string text { get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); } }
        public byte[] bytes;
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    /// <summary>No resources are packed into this build: every load finds nothing.</summary>
    public static class Resources
    {
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            return new ResourceRequest();
        }

        public static void UnloadAsset(Object asset) { }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundle : Object
    {
        static readonly List<string> loaded = new List<string>();
        readonly string path;

        AssetBundle(string path)
        {
            this.path = path;
            name = Path.GetFileName(path);
        }

        /// <summary>Fails, as the engine does, for a missing file or a bundle already loaded.</summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc = 0)
        {
            var r = new AssetBundleCreateRequest();
            string full = Path.GetFullPath(path);
            if (File.Exists(full) && !loaded.Contains(full))
            {
                loaded.Add(full);
                r.assetBundle = new AssetBundle(full);
            }
            return r;
        }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] data)
        {
            // Always gives a request whose assetBundle stays null; Unity builds the bundle from
            // the given bytes.
            return new AssetBundleCreateRequest();
        }

        /// <summary>Only the manifest asset can be read: from the text manifest beside the bundle.</summary>
        public AssetBundleRequest LoadAssetAsync<T>(string assetName) where T : Object
        {
            var r = new AssetBundleRequest();
            if (typeof(T) == typeof(AssetBundleManifest) && File.Exists(path + ".manifest"))
                r.asset = AssetBundleManifest.parse(File.ReadAllLines(path + ".manifest"));
            return r;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            // unloadAllLoadedObjects is ignored; in Unity, true also destroys the objects loaded
            // from the bundle.
            loaded.Remove(path);
        }
    }

    /// <summary>Read from the engine's text manifest: each Info's Name and its Dependency_N lines.</summary>
    public class AssetBundleManifest : Object
    {
        readonly Dictionary<string, List<string>> bundles = new Dictionary<string, List<string>>();

        internal static AssetBundleManifest parse(string[] lines)
        {
            var m = new AssetBundleManifest();
            List<string> current = null;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith("Name:"))
                    m.bundles[line.Substring(5).Trim()] = current = new List<string>();
                else if (line.StartsWith("Dependency_") && current != null)
                    current.Add(line.Substring(line.IndexOf(':') + 1).Trim());
            }
            return m;
        }

        public string[] GetAllAssetBundles() { return new List<string>(bundles.Keys).ToArray(); }

        public string[] GetDirectDependencies(string bundle)
        {
            return bundles.TryGetValue(bundle, out var d) ? d.ToArray() : new string[0];
        }

        /// <summary>
        /// Every bundle gets the same default hash; Unity returns the hash recorded for that bundle
        /// in the manifest.
        /// </summary>
        public Hash128 GetAssetBundleHash(string bundle) { return new Hash128(); }
    }

    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string name, string value) { fields.Add(new KeyValuePair<string, string>(name, value)); }
        public void AddField(string name, int value) { AddField(name, value.ToString()); }
        internal HttpContent content() { return new FormUrlEncodedContent(fields); }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly Task task;

        public byte[] bytes { get; private set; }
        public string error { get; private set; }
        public bool isDone { get { return task.IsCompleted; } }
        /// <summary>
        /// Jumps from 0 to 1; Unity reports fractions while the download runs.
        /// </summary>
        public float progress { get { return isDone ? 1 : 0; } }
        public string text { get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); } }
        /// <summary>
        /// Always null here; Unity gives the bundle built from the downloaded bytes.
        /// </summary>
        public AssetBundle assetBundle { get { return null; } }
        public override bool keepWaiting { get { return !isDone; } }

        public WWW(string url) : this(url, (HttpContent)null, null) { }

        public WWW(string url, WWWForm form) : this(url, form.content(), null) { }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
            : this(url, postData == null ? null : new ByteArrayContent(postData), headers) { }

        WWW(string url, HttpContent post, Dictionary<string, string> headers)
        {
            task = fetch(url, post, headers);
        }

        async Task fetch(string url, HttpContent post, Dictionary<string, string> headers)
        {
            try
            {
                var uri = new Uri(url, UriKind.RelativeOrAbsolute);
                if (!uri.IsAbsoluteUri || uri.IsFile)
                {
                    bytes = await File.ReadAllBytesAsync(uri.IsAbsoluteUri ? uri.LocalPath : url);
                    return;
                }
                var req = new HttpRequestMessage(post == null ? HttpMethod.Get : HttpMethod.Post, uri) { Content = post };
                if (headers != null)
                    foreach (var h in headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                var resp = await client.SendAsync(req);
                bytes = await resp.Content.ReadAsByteArrayAsync();
                if (!resp.IsSuccessStatusCode) error = (int)resp.StatusCode + " " + resp.ReasonPhrase;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

        /// <summary>
        /// hash and crc are ignored and nothing is cached, so each call downloads anew, unlike
        /// Unity, which reuses a cached bundle with a matching hash.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, Hash128 hash, uint crc) { return new WWW(url); }

        public void Dispose() { }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>Imported by the scripts, none of whose calls use it; WWW does their requests.</summary>
    public class UnityWebRequest { }
}

/*
 * Load runs at most once. ReadEmbedded finds the first manifest resource whose name ends with the
 * bundle suffix and copies it into a byte array. LoadFromBytes checks the header, hands the bytes
 * to Unity and caches each GameObject asset by name in a case-insensitive dictionary, which
 * GetPrefab reads. Each failure path logs an error and returns null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace MuckAscendant.Core
{
    // Loads the ascendantbundle embedded in the DLL and exposes the prefabs
    // it contains.
    // Anything unavailable simply means the built-in models are kept; the
    // mod never stops loading because of this.
    public static class BundleLoader
    {
        const string ResourceSuffix = "ascendantbundle";
        /// <summary>
        /// UnityFS is the signature Unity writes at the start of its asset bundle files.
        /// </summary>
        const string BundleSignature = "UnityFS";
        /// <summary>
        /// Arrays shorter than this are rejected before Unity sees them. This also guarantees the
        /// 7-byte signature read cannot run past the end.
        /// </summary>
        const int MinimumBundleSize = 64;

        static readonly Dictionary<string, GameObject> prefabs =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        static bool attempted;

        public static int LoadedPrefabCount => prefabs.Count;

        public static void Load()
        {
            // The flag is set before reading, so a failed load is not retried on later calls.
            // LoadFromBytes has no such guard and can be called again directly.
            if (attempted) return;
            attempted = true;
            byte[] data = ReadEmbedded(Assembly.GetExecutingAssembly());
            if (data != null) LoadFromBytes(data);
        }

        public static GameObject GetPrefab(string name)
        {
            GameObject prefab;
            // Returns null for a null or empty name, an unknown name, or an entry whose Unity
            // object has been destroyed, since Unity's overloaded != treats a destroyed object as
            // null.
            return !string.IsNullOrEmpty(name) && prefabs.TryGetValue(name, out prefab)
                   && prefab != null ? prefab : null;
        }

        static byte[] ReadEmbedded(Assembly assembly)
        {
            string resource = null;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                // Manifest names usually carry a namespace and folder prefix, so only the suffix
                // is matched; the first match in enumeration order wins.
                if (name.EndsWith(ResourceSuffix, StringComparison.Ordinal)) { resource = name; break; }
            }
            if (resource == null)
            {
                Log.Error($"Embedded resource '{ResourceSuffix}' is missing from the DLL; using built-in models.");
                return null;
            }
            try
            {
                using (Stream stream = assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        Log.Error($"Embedded resource '{resource}' could not be opened; using built-in models.");
                        return null;
                    }
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Reading '" + ResourceSuffix + "' failed; using built-in models. " + e);
                return null;
            }
        }

        public static bool LoadFromBytes(byte[] data)
        {
            if (!LooksLikeBundle(data))
            {
                Log.Error($"'{ResourceSuffix}' is empty, truncated or not a Unity asset bundle; using built-in models.");
                return false;
            }
            AssetBundle bundle = null;
            try
            {
                bundle = AssetBundle.LoadFromMemory(data);
                if (bundle == null)
                {
                    Log.Error($"Unity rejected '{ResourceSuffix}' (corrupt or built for another Unity version); using built-in models.");
                    return false;
                }
                foreach (GameObject go in bundle.LoadAllAssets<GameObject>())
                {
                    // The first name wins: a later asset whose name matches an existing key,
                    // including one differing only in case, is skipped.
                    if (go == null || prefabs.ContainsKey(go.name)) continue;
                    prefabs.Add(go.name, go);
                }
                Log.Info("ascendantbundle loaded, prefabs: " + string.Join(", ", new List<string>(prefabs.Keys).ToArray()));
                // Returns true whenever the cache is non-empty, which includes prefabs kept from
                // an earlier call.
                return prefabs.Count > 0;
            }
            catch (Exception e)
            {
                Log.Error("Loading '" + ResourceSuffix + "' failed; using built-in models. " + e);
                return false;
            }
            finally
            {
                // The prefabs survive the unload (AssetBundle.Unload(false)).
                if (bundle != null) bundle.Unload(false);
            }
        }

        /// <summary>
        /// For example, a 100-byte array starting with the seven ASCII bytes of the signature
        /// passes, while a 40-byte array fails on length alone.
        /// </summary>
        static bool LooksLikeBundle(byte[] data)
        {
            if (data == null || data.Length < MinimumBundleSize) return false;
            string signature = Encoding.ASCII.GetString(data, 0, BundleSignature.Length);
            return string.Equals(signature, BundleSignature, StringComparison.Ordinal);
        }
    }
}

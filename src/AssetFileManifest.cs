/*
 * Loads, filters and writes a JSON asset manifest. LoadFromFile deserializes the whole file with
 * Json.NET, then copies into a name-sorted dictionary only the entries whose Priority is at most
 * the given limit. ToString and SerializeToFile write back just that dictionary, in name order. A
 * missing or unreadable file yields null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MTGALauncher
{
    public class AssetFileManifest
    {
        private static int formatVersion = 5;


        [JsonProperty(Order = 1)]
        public int FormatVersion = formatVersion;
        [JsonProperty(Order = 2)]
        public List<AssetFileInfo> Assets;

        /// <summary>
        /// Filled only by LoadFromFile, and the source of everything ToString writes.
        /// </summary>
        private readonly SortedDictionary<string, AssetFileInfo> assetFileInfoByName = new SortedDictionary<string, AssetFileInfo>();
        
        public AssetFileManifest() { }

        public SortedDictionary<string, AssetFileInfo> AssetFileInfoByName
        {
            get { return assetFileInfoByName; }
        }

        // Handles null Priority in BundleInfo when missing from the Manifest entirely
        public static JsonSerializerSettings deserializationSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        /// <summary>
        /// maxPriority defaults to 0, so without it only entries of priority 0 or lower are kept. A
        /// duplicate Name makes Add throw, and like a missing Assets list that ends in the catch
        /// and returns null.
        /// </summary>
        public static AssetFileManifest LoadFromFile(FileInfo sourceFile, int maxPriority=0)
        {
            if (!sourceFile.Exists)
            {
                return null;
            }

            try
            {
                string manifestString;
                
                using (StreamReader reader = new StreamReader(sourceFile.FullName))
                {
                    manifestString = reader.ReadToEnd();
                }

                AssetFileManifest manifest = JsonConvert.DeserializeObject<AssetFileManifest>(manifestString, deserializationSettings);
                foreach (var fileInfo in manifest.Assets)
                {
                    // The comparison on a nullable Priority is false for null, so such entries are
                    // left out; priority 2 is kept only when maxPriority is 2 or more.
                    if (fileInfo.Priority <= maxPriority)
                        manifest.AssetFileInfoByName.Add(fileInfo.Name, fileInfo);
                }
                return manifest;
            }
            catch (Exception e)
            {
                mtgaGlobal.Output("Unable to Parse local manifest at: "+ sourceFile.FullName);
                mtgaGlobal.Output(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// CreateText creates the file, or overwrites an existing one, with the manifest text.
        /// </summary>
        public void SerializeToFile(FileInfo targetFile)
        {
            using (StreamWriter writer = targetFile.CreateText())
            {
                writer.Write(ToString());
            }

            // refresh fileinfo to get updated values
            targetFile = new FileInfo(targetFile.FullName);
        }

        /// <summary>
        /// Writes the class-wide format version rather than the FormatVersion field, so the output
        /// always carries 5, followed by the kept entries in name order with the same property
        /// names and order as AssetFileInfo.
        /// </summary>
        public override string ToString()
        {
            JObject obj = new JObject();
            obj.Add(new JProperty("FormatVersion", formatVersion));

            List<JObject> assetObjs = new List<JObject>();
            foreach (var asset in assetFileInfoByName.Values)
            {
                assetObjs.Add(new JObject(
                  new JProperty("Name", asset.Name),
                  new JProperty("AssetType", asset.AssetType),
                  new JProperty("Length", asset.Length),
                  new JProperty("CompressedLength", asset.CompressedLength),
                  new JProperty("Priority", asset.Priority),
                  new JProperty("Hash", asset.Hash),
                  new JProperty("MD5", asset.MD5),
                  new JProperty("Dependencies", asset.Dependencies)
                ));
            }
            obj.Add(new JProperty("Assets", assetObjs));

            return obj.ToString();
        }
        
    }
}

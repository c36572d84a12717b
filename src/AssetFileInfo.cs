/*
 * Describes one manifest entry (name, type, sizes, priority, hashes and dependency names), with
 * JsonProperty Order fixing the order in which Json.NET writes the properties.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MTGALauncher
{
    public class AssetFileInfo
    {

        
        [JsonProperty(Order = 1)]
        public string Name { get; set; }
        [JsonProperty(Order = 2)]
        public string AssetType { get; set; }
        [JsonProperty(Order = 3)]
        public long Length { get; set; }
        [JsonProperty(Order = 4)]
        public long CompressedLength { get; set; }
        /// <summary>
        /// Starts at 0 but may be null; a null Priority fails the &lt;= test in
        /// AssetFileManifest.LoadFromFile, so such an entry is not kept.
        /// </summary>
        [JsonProperty(Order = 5)]
        public int? Priority = 0;
        [JsonProperty(Order = 6)]
        public string Hash { get; set; }
        [JsonProperty(Order = 7)]
        public string MD5 { get; set; }
        [JsonProperty(Order = 8)]
        public List<string> Dependencies { get; set; }
                
        public AssetFileInfo(string name, long length, long compressedLength, string hash, string md5, string assetType, int? priority, List<String> dependencies)
        {

            Hash = hash;
            Name = name;
            AssetType = assetType;
            Length = length;
            CompressedLength = compressedLength;
            MD5 = md5;
            Priority = priority;
            // Dependencies are copied into a new list, so later changes to the caller's list do
            // not reach this entry; a null list throws.
            Dependencies = new List<String>(dependencies);
        }
    }
}

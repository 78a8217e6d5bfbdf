/*
 * Describes one downloadable build of a product: release channel, download location, release time,
 * version, build number, and a target version that signals a follow-up update. Every property is
 * always written to JSON, even when null or default, and nothing in this class checks the values.
 */
using Newtonsoft.Json;
using System;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    /// <summary>
    /// Version and TargetVersion are strings, so any newer-than check has to parse them; comparing
    /// them as text would put "10.0" before "9.0". BuildID is a non-nullable int, so an unset build
    /// is written as 0.
    /// </summary>
    public class ProductArtifact
    {
        /// <summary>
        /// In what adminstration release channel is the product
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string ReleaseChannel { get; set; }

        /// <summary>
        /// Where should we download the installer from.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string DownloadUrl { get; set; }

        /// <summary>
        /// When was the release published
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Used to identify if recursive updates are needed.
        /// 
        /// If the target version is newer than the running installation then after installation is done, then an
        /// update should be performed to the target version.  
        /// 
        /// Hopefully, this will only happen in devel environents.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string TargetVersion { get; set; }

        /// <summary>
        /// The version of the product.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string Version { get; set; }

        /// <summary>
        /// The build numer for this particular build
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public int BuildID { get; set; }
    }
}

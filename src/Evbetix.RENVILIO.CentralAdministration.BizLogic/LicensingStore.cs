/*
 * The licensing state of this installation: the activated licences, the offline choice, the
 * registration token and the accepted terms version. It lives in one JSON file in the folder that
 * the setting Evbetix.LicensingStoreFolder names (relative to the application's folder), read and
 * written whole, so every host that points at the same folder shares it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace Evbetix.RENVILIO.CentralAdministration.BizLogic
{
    internal class LicensingStore
    {
        private static readonly object Gate = new object();

        public Dictionary<Guid, string> Licenses { get; set; } = new Dictionary<Guid, string>();

        public int? OfflineState { get; set; }

        public string RegistrationToken { get; set; }

        public int? AcceptedTermsVersion { get; set; }

        private static string FilePath => Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationManager.AppSettings["Evbetix.LicensingStoreFolder"],
            "licensing.json");

        public static LicensingStore Read()
        {
            lock (Gate)
            {
                return File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<LicensingStore>(File.ReadAllText(FilePath)) ?? new LicensingStore()
                    : new LicensingStore();
            }
        }

        public static void Update(Action<LicensingStore> change)
        {
            lock (Gate)
            {
                var store = Read();
                change(store);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(store, Formatting.Indented));
            }
        }
    }
}

/*
 * Holds the report an installation sends about itself: installed products keyed by Guid, a version
 * string, machine name, licence certificates, configuration packages, metering figures, and user
 * and asset counts with the filters behind them. Nested classes shape each part, and the Usertype
 * enum fixes a set of numeric codes. Properties marked with JsonProperty are always written, even
 * as null or default. Users, Assets, Filters, ReportedUsers and ReportedDevices have no attribute,
 * so they follow the serializer's defaults. Several properties have internal setters, so code
 * outside this assembly can only read them, and deserialization fills them only where the
 * attribute allows it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    public class GetMyProductsRequest
    {
        /// <summary>
        /// Newtonsoft writes this as a JSON object whose keys are the Guids in hyphenated string
        /// form. A Dictionary holds each key once, so a product cannot be listed twice.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public Dictionary<Guid, string> InstalledProducts { get; set; }

        /// <summary>
        /// Free-form version text; nothing in this class parses or compares it.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string Matrix42WSMVersion { get; set; }

        /// <summary>
        /// Not checked here; License.Validate separately compares a licence's ComputerName with
        /// Environment.MachineName, ignoring case.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string MachineName { get; set; }

        /// <summary>
        /// Written as JSON null rather than left out when unset, so readers must handle null as
        /// well as an empty array.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public Certificate[] Certificates { get; set; }

        /// <summary>
        /// Holds one licence certificate as the installation reports it. Only EndDate and the
        /// string fields can be null; the other values always carry something.
        /// </summary>
        public class Certificate
        {
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string ID { get; set; }

            /// <summary>
            /// Non-nullable, so an unset value is written as DateTime.MinValue rather than null.
            /// Newtonsoft's default date handling follows the value's Kind: Utc gets a Z suffix,
            /// Local an offset, and Unspecified neither.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public DateTime CreationDate { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public DateTime ValidUntil { get; set; }

            /// <summary>
            /// Nullable, unlike CreationDate and ValidUntil, so an absent end date is sent as JSON
            /// null.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public DateTime? EndDate { get; set; }

            /// <summary>
            /// Identifies the instance of the product
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string UniqueInstallationID { get; set; }

            /// <summary>
            /// For subscription based licensing the method becomes "Subscription"
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string Method { get; set; }

            /// <summary>
            /// For subscription based licensing the count represents the number of activated users
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int Count { get; set; }

            /// <summary>
            /// For partner portal licensing contains any extended options
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string Option { get; set; }

            /// <summary>
            /// A plain string here, not the Guid that License.Product uses; nothing in this class
            /// links the two.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string Product { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string CustomerName { get; set; }
        }

        /// <summary>
        /// Has no JsonProperty attribute and has an internal setter. Newtonsoft still writes it
        /// through the public getter, but by default it will not call a non-public setter when
        /// reading, so Users stays null after deserialization.
        /// </summary>
        public IEnumerable<UserDetail> Users { get; internal set; }

        /// <summary>
        /// Same rule as Users: these totals are written out, but by default they stay 0 when read
        /// back, because the setters are internal and unmarked.
        /// </summary>
        public int ReportedUsers { get; internal set; }
        public int ReportedDevices { get; internal set; }

        /// <summary>
        /// One row of user counts: Count users share the given Type, UserType and State codes, and
        /// each code is paired with its display text. UserType is nullable, so a row may have no
        /// user type while the other two codes are always present.
        /// </summary>
        public class UserDetail
        {
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int Type { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string TypeDisplayString { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int? UserType { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string UserTypeDisplayString { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int State { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string StateDisplayString { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int Count { get; set; }
        }

        /// <summary>
        /// Asset rows follow the UserDetail pattern, but Type is text rather than a numeric code.
        /// Like Users, this property has no attribute, so by default it is written but not read
        /// back.
        /// </summary>
        public IEnumerable<AssetDetail> Assets { get; internal set; }

        public class AssetDetail
        {
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string Type { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int State { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string StateDisplayString { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int Count { get; set; }
        }

        /// <summary>
        /// Neither Filters nor the properties of LicensingFilters carry JsonProperty, so null
        /// handling for them follows the serializer settings. Filters itself is not set on
        /// deserialization by default, because its setter is internal.
        /// </summary>
        public LicensingFilters Filters { get; internal set; }

        /// <summary>
        /// Filter values are opaque strings; nothing in these classes parses or checks them.
        /// </summary>
        public class LicensingFilters
        {
            public string UserStateFilter { get; set; }
            public string UserTypeFilter { get; set; }
            public string UserEmploymentTypeFilter { get; set; }
            public string DeviceStateFilter { get; set; }
            public string DeviceTypeFilter { get; set; }
        }

        /// <summary>
        /// The attribute lets Newtonsoft use the internal setter, so unlike Users or Assets,
        /// Packages is filled when the request is deserialized.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public ConfigurationPackage[] Packages { get; internal set; }

        /// <summary>
        /// Describes one configuration package. ID and PackageID are separate non-nullable Guids,
        /// so both are always written. TypeID, UpdatedBy, InstalledDate and LastUpdatedDate are
        /// nullable and come through as JSON null when unset.
        /// </summary>
        public class ConfigurationPackage
        {
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public Guid ID { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string Name { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string Description { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public Guid PackageID { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public DateTime? InstalledDate { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string Vendor { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string FileName { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string Version { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public DateTime? LastUpdatedDate { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public Guid? TypeID { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public Guid? UpdatedBy { get; set; }

            /// <summary>
            /// Carried as a raw int here, not as the LicensingStatus type that License.Validate
            /// returns; nothing in this class converts between them.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int LicensingStatus { get; set; }

            /// <summary>
            /// Text here, unlike License.Hash, which is a byte array; no code in this class
            /// computes or checks it.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public string PackageHash { get; set; }
        }

        /// <summary>
        /// Has JsonProperty, so, like Packages, it is read back through its internal setter.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public Matrix42Metering Metering { get; internal set; }

        /// <summary>
        /// Every count is an int?, so a missing figure is written as null and stays distinct from
        /// 0.
        /// </summary>
        public class Matrix42Metering
        {
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int? UniqueNamedUsers { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int? Administrators { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int? AdvancedUsers { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int? EndUsers { get; set; }

            /// <summary>
            /// A value of its own: nothing here derives it from the other counts, so it need not
            /// equal their sum.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int? TotalUniqueUsers { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int? HelpDeskAgents { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int? HelpDeskAgentsWriteOnly { get; set; }

            /// <summary>
            /// Written as a JSON object mapping each string key to a count, for example {"X": 4};
            /// each key appears once.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public Dictionary<string, int> AgentsPerApplication { get; set; }

            /// <summary>
            /// Each state key maps to the per-category counts for that state.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public Dictionary<string, MeteringCategoryCounts> ByState { get; set; }
        }

        /// <summary>
        /// Non-nullable ints, so unlike the metering counts above, a missing figure is written as
        /// 0, not null.
        /// </summary>
        public class MeteringCategoryCounts
        {
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int Agents { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int Administrators { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int AdvancedUsers { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
            public int EndUsers { get; set; }
        }

        /// <summary>
        /// The numeric values are fixed and not consecutive (2 and 4 to 9 are unused). Casting any
        /// other int still succeeds and yields an unnamed Usertype rather than an error.
        /// </summary>
        public enum Usertype
        {
            EndUsers = 0,
            NamedUser = 1,
            Unknown = 3,
            AdvancedUsers = 10,
            Administrator = 15
        }
    }
}

/*
 * Represents a signed licence for one product, installation and computer, with issue and expiry
 * times. Deserialize turns Base64 text into UTF-8 JSON and returns null on any failure. Validate
 * first checks the RSA signature in Hash over the string ToString builds, then the product ID,
 * expiry and machine name, and returns the first status that fails. Because the signature covers
 * ToString's exact output, changing its field order, formatting or time conversion breaks every
 * licence already issued.
 */
using Evbetix.RENVILIO.Common.DataContracts;
using Matrix42.Logging.Contracts;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    public class License
    {
        public Guid Product { get; set; }
        public Guid Installation { get; set; }
        public DateTime ValidUntil { get; set; }
        public string ComputerName { get; set; }
        public DateTime IssueDate { get; set; }

        /// <summary>
        /// Joins the fields with no separators: both Guids in default hyphenated form, ValidUntil
        /// as whole seconds since the Unix epoch, ComputerName (empty if null), then IssueDate the
        /// same way. ConvertTimeToUtc treats Local and Unspecified times as local and leaves Utc
        /// ones unchanged, and the int cast drops fractional seconds. For example, a Utc ValidUntil
        /// exactly one day after the epoch contributes "86400".
        /// </summary>
        public override string ToString()
        {
            return Product.ToString()
                + Installation.ToString()
                + ((int)(TimeZoneInfo.ConvertTimeToUtc(ValidUntil) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString()
                + ComputerName?.ToString()
                + ((int)(TimeZoneInfo.ConvertTimeToUtc(IssueDate) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
        }

        public byte[] Hash { get; set; }

        [JsonIgnore]
        public LicensingStatus LicensingStatus { get; internal set; }

        /// <summary>
        /// Any failure, such as null or malformed Base64 or invalid JSON, is caught and gives null,
        /// so callers must test for null rather than catch.
        /// </summary>
        public static License Deserialize(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<License>(Encoding.UTF8.GetString(Convert.FromBase64String(json)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public LicensingStatus Validate(Guid productID, ILog logger)
        {
            try
            {
                try
                {
                    var RSAKeyInfo = "<RSAKeyValue><Modulus>o65pr0uvj00/n/6uzRfE6j+pMxsaKcsZ5zhmYAeCAs0iobIb0KKgxyvRO6iyh9VTP6fCVQcVdz+yRoRNx+IP6x7dtVO2bU3sT/1WuxL4KnRk0QUcTAERnGRXPVUVDinAYbeHTMYI0REgatLF0L1rVoX0SCfAAwBS5zOfPbGfN+E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(RSAKeyInfo);

                        // Checks Hash as an RSA signature made with SHA-256 over the UTF-8 bytes
                        // of ToString(). A false result gives Invalid, and so does any exception
                        // here, through the catch below.
                        if (!rsa.VerifyData(Encoding.UTF8.GetBytes(ToString()), SHA256.Create(), this.Hash))
                            return LicensingStatus.Invalid;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Could not verify Data", ex);
                    return LicensingStatus.Invalid;
                }

                // Runs only after the signature passes, so an altered licence reports Invalid
                // rather than a more specific status.
                if (this.Product != productID)
                    return LicensingStatus.InvalidProduct;

                // A licence is still accepted at the exact instant ValidUntil equals the current
                // UTC time.
                if (this.ValidUntil < DateTime.UtcNow)
                    return LicensingStatus.Expired;

                // Ignores case, so a ComputerName of "pc01" matches a machine named "PC01"; a null
                // ComputerName never matches.
                if (!string.Equals(Environment.MachineName, this.ComputerName, StringComparison.InvariantCultureIgnoreCase))
                    return LicensingStatus.NotLicensedToThisDevice;

                return LicensingStatus.Licensed;
            }
            catch (Exception ex)
            {
                // Exceptions from the checks after signature verification end up here and return
                // DownloadKeyDownloadError instead of propagating.
                logger.Error("Could not validate Exception", ex);
                return LicensingStatus.DownloadKeyDownloadError;
            }
        }
    }
}

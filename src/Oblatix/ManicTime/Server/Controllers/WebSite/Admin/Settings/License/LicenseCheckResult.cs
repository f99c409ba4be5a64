/*
 * Result of checking a license name and key: a null ErrorMessage means the check passed, and the
 * shared static instances cover each failure with a null date and quantity.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	public class LicenseCheckResult
	{
		/// <summary>
		/// Every field is null; the controller returns this when the caller lacks EditSettings
		/// rights, so it cannot be told apart from success by ErrorMessage alone.
		/// </summary>
		public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
		public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
		public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
		public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);

		public string ErrorMessage { get; }
		public DateTime? FreeUpgradeExpirationDate { get; }
		public int? Quantity { get; }

		public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
		{
			ErrorMessage = errorMessage;
			FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
			Quantity = quantity;
		}
	}
}

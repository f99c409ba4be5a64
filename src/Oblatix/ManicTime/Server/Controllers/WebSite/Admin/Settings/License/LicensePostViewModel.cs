/*
 * Request body for saving license settings; LicenseType chooses between "license" and "trial".
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	public class LicensePostViewModel
	{
		public string LicenseType { get; set; }

		public string LicenseName { get; set; }

		public string LicenseKey { get; set; }
	}
}

/*
 * Serves the admin license settings under ui-api/license. Get reports the stored license, Check
 * validates a name and key pair without saving it, and Post stores either an active license or a
 * return to trial through LicenseWriter. Every action requires EditSettings. Get and Check answer
 * a missing permission with null or LicenseCheckResult.Null, while Post calls AssertAuthorized
 * instead.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	[Route("ui-api/license")]
	public class LicenseController : Controller
	{
		private readonly ISharedService _licenseDataProvider;
		private readonly LicenseReporter _licenseReader;
		private readonly LicenseWriter _licenseWriter;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
		{
			_licenseDataProvider = serviceProvider.GetRequiredService<ISharedService>();
			_licenseReader = serviceProvider.GetRequiredService<LicenseReporter>();
			_licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
			_authorizationTokenAccessor = authorizationTokenAccessor;
		}

		[Authorize]
		[HttpGet]
		public LicenseViewModel Get()
		{
			if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
				return null;

			var status = _licenseReader.BuildLicenseReport();
			if (status == null)
				return null;

			// With no stored license, the page is told it is a trial and gets only the quantity;
			// name, key, upgrade date and hash stay null.
			if (status.Info.Status == LicenseStatus.None)
			{
				return new LicenseViewModel
				{
					LicenseType = "trial",
					Quantity = status.Details.Quantity
				};
			}

			var viewModel = new LicenseViewModel
			{
				LicenseType = "license",
				LicenseName = status.Info.LicenseKey,
				LicenseKey = status.Info.LicenseSecret,
				FreeUpgradeExpirationDate = status.Details.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue),
				Quantity = status.Details.Quantity,
				LicenseKeyHash = status.Details.KeyHash
			};

			return viewModel;
		}

		[Authorize]
		[HttpGet]
		[Route("check")]
		public LicenseCheckResult Check(string licenseName, string licenseKey)
		{
			if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
				return LicenseCheckResult.Null;

			try
			{
				// Surrounding whitespace is trimmed so it does not change the lookup; a null
				// argument stays null.
				var result = _licenseDataProvider.GetLicenseInfo(licenseName?.Trim(), licenseKey?.Trim());

				if (result == null)
					return LicenseCheckResult.InvalidLicenseKey;

				// An expired key is reported as Expired even though the lookup found it.
				if (result.TheLicenseHasExpired)
					return LicenseCheckResult.Expired;

				return new LicenseCheckResult(null, result.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue), result.Quantity);
			}
			catch (SHA1EncryptionNotSupportedException)
			{
				return LicenseCheckResult.SHA1NotSupported;
			}
		}

		[Authorize]
		[HttpPost]
		public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

			LicenseInfo status;
			switch (viewModel.LicenseType)
			{
				case "license":
					status = LicenseInfo.CreateActive(viewModel.LicenseName, viewModel.LicenseKey);
					break;
				case "trial":
					status = LicenseInfo.None;
					break;
				// Any other LicenseType, including null, saves nothing and the request still
				// completes without an error.
				default:
					return;
			}
			await _licenseWriter.SaveLicenseStatus(status, cancellationToken);
		}
	}
}

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
	[Route("ui-api/myTimelines")]
	[Authorize]
	public class MyTimelinesController : Controller
	{
		private readonly MyTimelinesControllerService _service;

		public MyTimelinesController(MyTimelinesControllerService service)
		{
			_service = service;
		}

		/// <summary>
		/// timelineKey has no binding attribute, so it comes from the route, query string or form.
		/// Only signed-in users reach it.
		/// </summary>
		[HttpPost("merge")]
		public Task Merge(string timelineKey, CancellationToken cancellationToken) =>
			_service.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);
	}
}

/*
 * Builds a user service from injected collaborators: user, role, team, leave, tag combination and
 * annual leave databases, plus timeline, notification, screenshot diagnostics, password hashing,
 * token generation and time services. The constructor copies each argument into a readonly field,
 * so the service's dependencies are fixed once it is built. The license reporter is the one
 * dependency taken from the service provider instead of a direct parameter. The service also owns
 * a keyed async lock, and every caller on the same instance shares it.
 */
using System;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        /// <summary>
        /// TimeProvider lets the current time be replaced, for example by a fixed clock, instead of
        /// reading the system clock directly.
        /// </summary>
        private readonly TimeProvider _timeProvider;
        /// <summary>
        /// Holds the LicenseReporter resolved in the constructor; the field name is kept as
        /// declared.
        /// </summary>
        private readonly LicenseReporter _licenseReader;
        /// <summary>
        /// Always returns true; no setting or user state is consulted.
        /// </summary>
        public bool CanEditUsers => true;

        /// <summary>
        /// The field initializer runs before the constructor body. This gives each UserService
        /// instance one lock, shared by all its methods, with no injected state involved.
        /// </summary>
        private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);
        
        /// <summary>
        /// No argument is checked for null here, so a missing dependency only shows up when a
        /// member first uses it.
        /// </summary>
        public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase, LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder, ITimelineService timelineService, PasswordHasher passwordHasher, ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings, ILogger<UserService> logger, TokenGenerator tokenGenerator, IUserContextScopeFactory userContextScopeFactory, IMultitenancySettings multitenancySettings, NotificationService notificationService, IServiceProvider serviceProvider, TagCombinationListDatabase tagCombinationListDatabase, AnnualLeaveDatabase annualLeaveDatabase, AssignmentUpdaterFactory assignmentUpdaterFactory, TimeProvider timeProvider)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            _timeProvider = timeProvider;
            // GetRequiredService throws if LicenseReporter is not registered, so construction
            // fails instead of leaving this field null. The provider itself is not kept after this
            // call.
            _licenseReader = serviceProvider.GetRequiredService<LicenseReporter>();
            _annualLeaveDatabase = annualLeaveDatabase;
        }
    }
}

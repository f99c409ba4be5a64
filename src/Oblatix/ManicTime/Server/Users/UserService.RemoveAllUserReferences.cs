/*
 * Removes a user and everything tied to them, then deletes the user record itself.
 * RemoveAllUserReferences first deletes the user's own data inside a user context scope:
 * timelines, server roles, leaves, notifications and annual leave entries. It then strips the user
 * from teams, the global custom work time map and screenshot diagnostics, and finally clears the
 * user's scoped app settings and assignments. The two private helpers handle timelines and custom
 * work time. Each step is awaited in order, so an exception stops the sequence before the user row
 * is removed, though anything committed earlier stays in place.
 */
using System.Data.Common;
using Autofac;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Team.Daily;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllUserReferences(ServerUser user,
        CancellationToken cancellationToken = default)
    {
        {
            using var profiler = Profiler.NewTask("UserService.RemoveAllUserReferences");

            #region own data

            {
                // The scope is disposed at the end of this block, so only the own-data calls run
                // under a context for the user being removed, with no authorization token and the
                // user's settings scope.
                using var context = _userContextScopeFactory.Create(
                    new UserContext(
                        user,
                        token: AuthorizationToken.NotSet,
                        SettingsScopes.User(user.UserId)));

                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                var allowedLeaveOfAbsences = await _annualLeaveDatabase.GetAllAsync(cancellationToken)
                    .ConfigureAwait(false);
                // All annual leave entries are loaded and filtered in memory by user id, and
                // ToArray fixes the list before the deletes start.
                var ownedAnnualLeaves = allowedLeaveOfAbsences.Where(al => al.UserId == user.UserId).ToArray();
                foreach (var annualLeave in ownedAnnualLeaves)
                {
                    await _annualLeaveDatabase.DeleteAsync(annualLeave.Id).ConfigureAwait(false);
                }

                // With multitenancy on, tenant-wide leave types, tag combination lists and every
                // assignment are removed here; without it, only the user's own assignments are
                // removed further down.
                if (_multitenancySettings.Enabled)
                {
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    // individual assignments are left without any visual cue in the UI
                    //
                    // the rule would become effectively invisible / irremovable from the UI 
                    using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    {
                        updater.DeleteAll();
                        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            #endregion

            #region others

            // we need to find and delete all references to the user
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach (var team in teams)
            {
                // Only teams that actually contain the user are rewritten, so other teams are not
                // saved again.
                if (team.Members.Any(member => member.UserId == user.UserId))
                {
                    await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            // The screenshot diagnostics service takes the user id as a string.
            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken)
                .ConfigureAwait(false);

            #endregion

            #region cleanSettings

            {
                // The updater is bound to the "User" scope for this user id, so the root keys and
                // deletes below touch only that user's settings.
                using var globalAppSettingsTransaction = await _globalAppSettings
                    .GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) },
                        null, cancellationToken)
                    .ConfigureAwait(false);
                var appNames = globalAppSettingsTransaction.GetAllRootKeys();

                // we could also just delete them by prefix. but this works too
                foreach (var appName in appNames)
                {
                    globalAppSettingsTransaction.Delete(appName);
                }

                // This runs on the same transaction, so the email report cleanup and the key
                // deletions are committed together by the single CommitAsync below.
                globalAppSettingsTransaction.CollectUserEmailReportGarbage(
                    user.UserId, _logger, _timeProvider);

                await globalAppSettingsTransaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            #endregion

            if (!_multitenancySettings.Enabled)
            {
                using var updater = await _assignmentUpdaterFactory
                    .CreateAsync(cancellationToken)
                    .ConfigureAwait(false);

                // The predicate compares each assignment's SettingsPath with the encoded path of
                // the user's settings scope, ignoring case, and only matches are deleted.
                updater.DeleteRange(assignment =>
                {
                    if (!string.Equals(assignment.SettingsPath,
                            SettingsScopeEncoding.GetPathMap(SettingsScopes.User(user.UserId)),
                            StringComparison.InvariantCultureIgnoreCase))
                    {
                        return false;
                    }

                    return true;
                });

                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // The user row is deleted last, after all references to it are removed.
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        // Each of the user's timelines is deleted one at a time with the reason "User removed".
        foreach (var timeline in await _timelineService.GetTimelinesAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "User removed", null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Custom work time is kept in the global settings per user id.
    /// </summary>
    private const string CustomWorkTimeSettingsKey = "CustomWorkTime";

    /// <summary>
    /// Custom work time lives in one global dictionary keyed by user id text, so user 42 is stored
    /// under "42".
    /// </summary>
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var customWorkTimes = updater.Get<Dictionary<string, object>>(CustomWorkTimeSettingsKey);
        // Nothing is written when the setting is missing or has no entry for the user, because
        // Remove then returns false; the dictionary is saved back and committed only after an
        // entry was removed.
        if (customWorkTimes != null && customWorkTimes.Remove(userId.ToString()))
        {
            updater.Set(CustomWorkTimeSettingsKey, customWorkTimes);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}

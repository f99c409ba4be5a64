using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int UserId);

public record Team(int TeamId, TeamMember[] Members)
{
    /// <summary>
    /// Returns a new team; it is unchanged when the user is not a member.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(member => member.UserId != userId).ToArray() };
}

/// <summary>
/// Teams in the table Teams, their members in TeamMembers.
/// </summary>
public class TeamDatabase(ServerDatabase database)
{
    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
        // A team without members gets an empty array; members of a team that is missing from Teams
        // are left out.
        int[] teamIds = await database.QueryAsync("SELECT TeamId FROM Teams", r => r.GetInt32(0), cancellationToken);
        var members = await database.QueryAsync("SELECT TeamId, UserId FROM TeamMembers", r => (TeamId: r.GetInt32(0), UserId: r.GetInt32(1)), cancellationToken);

        return teamIds
            .Select(teamId => new Team(teamId, members.Where(m => m.TeamId == teamId).Select(m => new TeamMember(m.UserId)).ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Members are replaced wholesale in one transaction. INSERT OR IGNORE keeps an existing team
    /// row, and an empty member list clears the team.
    /// </summary>
    public Task SaveAsync(Team team, CancellationToken cancellationToken) =>
        database.InTransactionAsync(async connection =>
        {
            await ServerDatabase.CreateCommand(connection, "INSERT OR IGNORE INTO Teams (TeamId) VALUES (@teamId)", ("@teamId", team.TeamId)).ExecuteNonQueryAsync(cancellationToken);
            await ServerDatabase.CreateCommand(connection, "DELETE FROM TeamMembers WHERE TeamId = @teamId", ("@teamId", team.TeamId)).ExecuteNonQueryAsync(cancellationToken);
            foreach (TeamMember member in team.Members)
            {
                await ServerDatabase.CreateCommand(connection, "INSERT INTO TeamMembers (TeamId, UserId) VALUES (@teamId, @userId)", ("@teamId", team.TeamId), ("@userId", member.UserId)).ExecuteNonQueryAsync(cancellationToken);
            }
        }, cancellationToken);
}

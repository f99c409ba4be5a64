namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    EditTimelines,
    EditScreenshotsSettings,
    CreateSetup
}

/// <summary>
/// What the signed-in user may do.
/// </summary>
public class AuthorizationToken
{
    /// <summary>
    /// NotSet allows no operation.
    /// </summary>
    public static readonly AuthorizationToken NotSet = new AuthorizationToken([]);

    private readonly HashSet<Operation> _operations;

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        // Copied into a set: duplicates collapse, and later changes to the source are not seen.
        _operations = operations.ToHashSet();
    }

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            // Callers that assert get an exception instead of a false result.
            throw new OperationNotAuthorizedException(operation);
        }
    }
}

/// <summary>
/// Answered with 403.
/// </summary>
public class OperationNotAuthorizedException(Operation operation) : Exception($"Not authorized for {operation}.");

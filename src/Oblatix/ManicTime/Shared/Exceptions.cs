namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Answered with 404.
/// </summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>
/// Answered with 400.
/// </summary>
public class OperationValidationException(string message) : Exception(message);

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Answered with 400.
/// </summary>
public class OperationValidationException(string message) : Exception(message);

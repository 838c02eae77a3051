namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Answered with 404.
/// </summary>
public class NotFoundException(string message) : Exception(message);

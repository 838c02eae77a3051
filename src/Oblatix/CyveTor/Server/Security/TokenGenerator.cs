namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// The user service takes it; nothing here calls it yet.
/// </summary>
public class TokenGenerator;

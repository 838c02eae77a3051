namespace Oblatix.CyveTor.Shared.Ui;

public enum UiRequestAccess
{
  AllowAnonymous,
  SignedIn
}

/// <summary>
/// Marks a class as a UI request; unless its access is AllowAnonymous, it needs sign-in.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class UiRequestAttribute(UiRequestAccess access = UiRequestAccess.SignedIn) : Attribute
{
  public UiRequestAccess Access { get; } = access;
}

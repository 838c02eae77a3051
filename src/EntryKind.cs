/// <summary>
/// Three entry kinds; CyveTor, the first, is the default value.
/// </summary>
internal enum EntryKind
{
    CyveTor,
    Windows,
    OpenIdConnect,
}

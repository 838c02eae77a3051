namespace Oblatix.CyveTor.Shared.Mediator;

using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// Maps a request name to the class of that name, in the loaded assemblies, that carries [UiRequest].
/// </summary>
public class RequestTypeCache
{
  private readonly ConcurrentDictionary<string, Type?> _types = new();

  public Type? GetType(string requestName) => _types.GetOrAdd(requestName, name =>
    AppDomain.CurrentDomain.GetAssemblies()
             .SelectMany(GetLoadableTypes)
             .FirstOrDefault(t => t.Name == name && t.GetCustomAttribute<UiRequestAttribute>(false) != null));

  private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
  {
    try
    {
      return assembly.GetTypes();
    }
    catch (ReflectionTypeLoadException e)
    {
      return e.Types.OfType<Type>();
    }
  }
}

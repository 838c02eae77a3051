// Namespaces that files import and need nothing from.
namespace Oblatix.CyveTor.Server.AppSettingsProvider { }

/*
 * Derives the config, data and log directories from a plugin's module directory. It requires the
 * layout <root>/plugins/<name>/ and throws InvalidOperationException otherwise.
 */
using FenteNia.Core.Runtime;

namespace FenteNia.Adapter.CounterStrikeSharp;

public static class CssRuntimePaths
{
    public const string PluginsDirectoryName = "plugins";

    /// <summary>
    /// Expects &lt;root&gt;/plugins/&lt;name&gt;/. For example,
    /// ".../counterstrikesharp/plugins/FenteNia" gives config
    /// ".../counterstrikesharp/configs/plugins/FenteNia", data ".../counterstrikesharp/data" and logs
    /// ".../counterstrikesharp/logs".
    /// </summary>
    public static RuntimePaths FromModuleDirectory(string moduleDirectory)
    {
        // Null, empty or whitespace input fails before any path work.
        if (string.IsNullOrWhiteSpace(moduleDirectory))
        {
            throw new InvalidOperationException("CounterStrikeSharp не передал ModuleDirectory плагина.");
        }

        // The full path is resolved first, so relative input and ".." segments are normalized
        // before Parent is inspected.
        var pluginDirectory = new DirectoryInfo(Path.GetFullPath(moduleDirectory));
        var pluginsDirectory = pluginDirectory.Parent;
        // Rejects a directory whose parent is not named "plugins" (case-insensitive) or that has
        // no grandparent to act as the root. For example, "/srv/plugins/X" is accepted with root
        // "/srv", while "/srv/mods/X" throws.
        if (pluginsDirectory is null ||
            !string.Equals(pluginsDirectory.Name, PluginsDirectoryName, StringComparison.OrdinalIgnoreCase) ||
            pluginsDirectory.Parent is null)
            throw new InvalidOperationException(
                $"Плагин FenteNia должен лежать в addons/counterstrikesharp/plugins/<плагин>/, а не в '{pluginDirectory.FullName}'.");

        // Only the plugin folder's name carries into the config path; data and logs are shared
        // folders under the root.
        var cssRoot = pluginsDirectory.Parent.FullName;
        return new RuntimePaths(
            Path.Combine(cssRoot, "configs", "plugins", pluginDirectory.Name),
            Path.Combine(cssRoot, "data"),
            Path.Combine(cssRoot, "logs"));
    }
}

using System.IO.Compression;

namespace CALSAVO.Core.Plugins;

/// <summary>Installs plugins from a folder or a .zip with plugin.json into the plugins folder, and removes them.</summary>
public class PluginInstaller(PluginCatalog catalog)
{
    /// <summary>Reads and checks the plugin.json of a folder or .zip without installing anything.</summary>
    public static PluginManifest Inspect(string path)
    {
        if (System.IO.Directory.Exists(path))
        {
            return PluginCatalog.ReadManifest(Path.Combine(path, PluginCatalog.MANIFEST_FILE));
        }

        using var zip = ZipFile.OpenRead(path);
        var entry = FindManifest(zip) ?? throw new InvalidDataException($"{Path.GetFileName(path)} holds no {PluginCatalog.MANIFEST_FILE}");
        using var stream = entry.Open();
        return PluginCatalog.ReadManifest(stream);
    }

    /// <summary>Copies the plugin into the plugins folder, replacing an installed plugin of the same name.</summary>
    public InstalledPlugin Install(string path)
    {
        var manifest = Inspect(path);
        string? extracted = null;
        try
        {
            var source = path;
            if (!System.IO.Directory.Exists(path))
            {
                extracted = Path.Combine(Path.GetTempPath(), "calsavo-plugin-" + Guid.NewGuid().ToString("N"));
                ZipFile.ExtractToDirectory(path, extracted);
                source = Path.GetDirectoryName(Path.Combine(extracted, FindManifestPath(path)))!;
            }

            var target = Path.Combine(catalog.Directory, manifest.Name);
            var previous = catalog.Find(manifest.Name)?.Directory;
            if (previous is not null && System.IO.Directory.Exists(previous))
                System.IO.Directory.Delete(previous, recursive: true);
            if (System.IO.Directory.Exists(target))
                System.IO.Directory.Delete(target, recursive: true);
            Copy(source, target);
            catalog.Reload();
            return new InstalledPlugin(manifest, target);
        }
        finally
        {
            if (extracted is not null)
                System.IO.Directory.Delete(extracted, recursive: true);
        }
    }

    /// <summary>False when no plugin of that name is installed.</summary>
    /// <exception cref="InvalidOperationException">The plugin is an official one.</exception>
    public bool Remove(string name)
    {
        if (PluginCatalog.IsOfficial(name))
        {
            throw new InvalidOperationException($"{name} is an official plugin that comes with CALSAVO, it can't be removed");
        }
        var plugin = catalog.Find(name);
        if (plugin is null)
        {
            return false;
        }
        System.IO.Directory.Delete(plugin.Directory, recursive: true);
        catalog.Reload();
        return true;
    }

    /// <summary>plugin.json at the top of the .zip or in its one top folder.</summary>
    private static ZipArchiveEntry? FindManifest(ZipArchive zip) => zip.Entries
        .Where(e => e.Name.Equals(PluginCatalog.MANIFEST_FILE, StringComparison.OrdinalIgnoreCase) && e.FullName.Count(c => c == '/') <= 1)
        .OrderBy(e => e.FullName.Length)
        .FirstOrDefault();

    private static string FindManifestPath(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        return FindManifest(zip)!.FullName;
    }

    private static void Copy(string source, string target)
    {
        System.IO.Directory.CreateDirectory(target);
        foreach (var file in System.IO.Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (var folder in System.IO.Directory.GetDirectories(source))
            Copy(folder, Path.Combine(target, Path.GetFileName(folder)));
    }
}

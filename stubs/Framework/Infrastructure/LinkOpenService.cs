// Stand-in for outside code (Mythetech.Framework infrastructure): link/show-file opening and the type scan shared by settings and MCP.
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.Files;

namespace Mythetech.Framework.Infrastructure;

/// <summary>Opens a link in the system browser.</summary>
public interface ILinkOpenService
{
    Task OpenLinkAsync(string url);
}

/// <summary>Opens links and folders with <c>xdg-open</c> when it is on PATH; otherwise only logs.</summary>
public sealed class XdgOpenService(ILogger<XdgOpenService> logger) : ILinkOpenService, IShowFileService
{
    public Task OpenLinkAsync(string url) => Open(url, "link");

    public Task ShowFolderAsync(string path) => Open(path, "folder");

    private Task Open(string target, string what)
    {
        var tool = FindOnPath("xdg-open");
        if (tool is null)
        {
            logger.LogInformation("Open {What}: {Target} (xdg-open not found)", what, target);
            return Task.CompletedTask;
        }
        try
        {
            var start = new ProcessStartInfo(tool) { UseShellExecute = false };
            start.ArgumentList.Add(target);
            using var process = Process.Start(start);
            logger.LogInformation("Opened {What} {Target} with xdg-open", what, target);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "xdg-open could not open {Target}", target);
        }
        return Task.CompletedTask;
    }

    internal static string? FindOnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists);
}

/// <summary>Finds concrete types in the loaded assemblies that build on this library.</summary>
internal static class TypeScan
{
    public static IEnumerable<Type> ConcreteTypes(Func<Type, bool> match)
    {
        var own = typeof(TypeScan).Assembly.GetName().Name;
        var seen = new HashSet<string>();
        var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
        if (Assembly.GetEntryAssembly() is { } entry) queue.Enqueue(entry);
        var result = new List<Type>();
        while (queue.TryDequeue(out var assembly))
        {
            if (assembly.IsDynamic || !seen.Add(assembly.FullName!)) continue;
            var references = assembly.GetReferencedAssemblies();
            if (assembly.GetName().Name != own && references.All(r => r.Name != own)) continue;
            foreach (var reference in references.Where(r => !IsFramework(r.Name)))
            {
                try { queue.Enqueue(Assembly.Load(reference)); } catch { }
            }
            Type?[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            result.AddRange(types.Where(t => t is { IsAbstract: false, IsGenericTypeDefinition: false } && match(t))!);
        }
        return result;
    }

    private static bool IsFramework(string? name) =>
        name is null || name.StartsWith("System") || name.StartsWith("Microsoft") || name is "netstandard" or "mscorlib";
}

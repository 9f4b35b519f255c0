// Stand-in for outside code (Mythetech.Framework MCP): finds the [McpTool] classes and invokes them by name.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Mythetech.Framework.Infrastructure.Mcp;

/// <summary>One served tool: its name, description and JSON schema built from the input's [McpToolInput] properties.</summary>
public sealed record McpToolDescriptor(string Name, string Description, Type ToolType, Type InputType, JsonElement InputSchema);

/// <summary>
/// Every concrete class with <see cref="McpToolAttribute"/> implementing <see cref="IMcpTool{TInput}"/>, from
/// <see cref="McpServerHostOptions.ToolAssemblies"/> or, if none are given, the loaded app assemblies.
/// </summary>
public sealed class McpToolRegistry
{
    private readonly Dictionary<string, McpToolDescriptor> _tools;

    public McpToolRegistry(McpServerHostOptions options)
    {
        var types = options.ToolAssemblies.Count > 0
            ? options.ToolAssemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && IsTool(t))
            : TypeScan.ConcreteTypes(IsTool);
        _tools = types.Distinct().Select(Describe).ToDictionary(d => d.Name);
    }

    public IReadOnlyList<McpToolDescriptor> Tools => _tools.Values.OrderBy(t => t.Name).ToList();

    public McpToolDescriptor? Find(string name) => _tools.GetValueOrDefault(name);

    internal static Type? InputTypeOf(Type tool) => tool.GetInterfaces()
        .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IMcpTool<>))?.GetGenericArguments()[0];

    private static bool IsTool(Type type) => type.GetCustomAttribute<McpToolAttribute>() is not null && InputTypeOf(type) is not null;

    private static McpToolDescriptor Describe(Type tool)
    {
        var attribute = tool.GetCustomAttribute<McpToolAttribute>()!;
        var input = InputTypeOf(tool)!;
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var (property, meta) in InputProperties(input))
        {
            var schema = SchemaFor(property.PropertyType);
            if (meta.Description.Length > 0) schema["description"] = meta.Description;
            properties[JsonNamingPolicy.CamelCase.ConvertName(property.Name)] = schema;
            if (meta.Required) required.Add(JsonNamingPolicy.CamelCase.ConvertName(property.Name));
        }
        var root = new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = required };
        return new McpToolDescriptor(attribute.Name, attribute.Description, tool, input, JsonSerializer.SerializeToElement(root));
    }

    internal static IEnumerable<(PropertyInfo Property, McpToolInputAttribute Meta)> InputProperties(Type input) =>
        input.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (p, p.GetCustomAttribute<McpToolInputAttribute>()!)).Where(x => x.Item2 is not null);

    private static JsonObject SchemaFor(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string)) return new() { ["type"] = "string" };
        if (type == typeof(Guid)) return new() { ["type"] = "string", ["format"] = "uuid" };
        if (type == typeof(bool)) return new() { ["type"] = "boolean" };
        if (type == typeof(int) || type == typeof(long)) return new() { ["type"] = "integer" };
        if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return new() { ["type"] = "number" };
        if (type.IsEnum) return new() { ["type"] = "string", ["enum"] = new JsonArray(Enum.GetNames(type).Select(n => (JsonNode)n!).ToArray()) };
        var element = type.IsArray ? type.GetElementType()
            : type.GetInterfaces().Append(type).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
        return element is not null ? new() { ["type"] = "array", ["items"] = SchemaFor(element) } : new() { ["type"] = "object" };
    }
}

/// <summary>Runs a registered tool by name with JSON arguments; the tool is resolved from DI or built with its constructor's services.</summary>
public sealed class McpToolInvoker(IServiceProvider services, McpToolRegistry registry, ILogger<McpToolInvoker> logger)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public async Task<McpToolResult> InvokeAsync(string name, IReadOnlyDictionary<string, JsonElement>? arguments, CancellationToken cancellationToken = default)
    {
        if (registry.Find(name) is not { } tool) return McpToolResult.Error("unknown_tool", $"No tool is named {name}.");
        arguments ??= new Dictionary<string, JsonElement>();
        var missing = McpToolRegistry.InputProperties(tool.InputType)
            .Where(p => p.Meta.Required && !arguments.Keys.Any(k => string.Equals(k, p.Property.Name, StringComparison.OrdinalIgnoreCase)))
            .Select(p => JsonNamingPolicy.CamelCase.ConvertName(p.Property.Name)).ToList();
        if (missing.Count > 0) return McpToolResult.Error("invalid_arguments", $"Missing required argument(s): {string.Join(", ", missing)}.");

        object input;
        try
        {
            input = JsonSerializer.SerializeToElement(arguments).Deserialize(tool.InputType, Json)!;
        }
        catch (JsonException ex)
        {
            return McpToolResult.Error("invalid_arguments", ex.Message);
        }

        try
        {
            var instance = services.GetService(tool.ToolType) ?? ActivatorUtilities.CreateInstance(services, tool.ToolType);
            var execute = typeof(IMcpTool<>).MakeGenericType(tool.InputType).GetMethod(nameof(IMcpTool<object>.ExecuteAsync))!;
            return await (Task<McpToolResult>)execute.Invoke(instance, [input, cancellationToken])!;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var cause = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
            logger.LogError(cause, "MCP tool {Tool} failed", name);
            return McpToolResult.Error("tool_failed", cause.Message);
        }
    }
}

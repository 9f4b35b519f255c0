// Stand-in for outside code (Mythetech.Framework MCP server): adapts a registered tool to ModelContextProtocol's server tool.
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Mythetech.Framework.Infrastructure.Mcp.Server;

public sealed class McpHttpTool(McpToolDescriptor descriptor, McpToolInvoker invoker) : McpServerTool
{
    public override Tool ProtocolTool { get; } = new()
    {
        Name = descriptor.Name,
        Description = descriptor.Description,
        InputSchema = descriptor.InputSchema,
    };

    public override IReadOnlyList<object> Metadata { get; } = [];

    public override async ValueTask<CallToolResult> InvokeAsync(RequestContext<CallToolRequestParams> request, CancellationToken cancellationToken = default)
    {
        var arguments = request.Params?.Arguments?.ToDictionary(a => a.Key, a => a.Value);
        var result = await invoker.InvokeAsync(descriptor.Name, arguments, cancellationToken);
        return new CallToolResult { Content = [new TextContentBlock { Text = result.Text }], IsError = result.IsError };
    }
}

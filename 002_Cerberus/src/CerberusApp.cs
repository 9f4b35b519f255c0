using Hermes.Blazor;

namespace Cerberus;

/// <summary>
/// The program's builder: the Hermes host builder with <see cref="App"/> as the root component.
/// </summary>
public static class CerberusApp
{
    public static HermesBlazorAppBuilder CreateBuilder(string[] args)
    {
        var builder = HermesBlazorAppBuilder.CreateBuilder(args);
        builder.RootComponents.Add<App>("#app");
        return builder;
    }
}

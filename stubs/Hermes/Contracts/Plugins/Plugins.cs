// Stand-in for outside code (Hermes plugin contracts): HermesNativeNotifier.cs imports this namespace but uses nothing
// from it; this marker only keeps that using compiling.
namespace Hermes.Contracts.Plugins;

internal static class PluginContractsMarker;

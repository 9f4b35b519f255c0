namespace Cerberus.Core.Licensing;

/// <param name="Component">The component type that renders the content.</param>
public sealed record LicenseSectionContent(Type Component);

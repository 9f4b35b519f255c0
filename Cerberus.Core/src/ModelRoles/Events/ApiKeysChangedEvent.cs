namespace Cerberus.Core.ModelRoles.Events;

/// <param name="Provider">The provider whose key changed, so a listener can ignore the other.</param>
public sealed record ApiKeysChangedEvent(ApiKeyProvider Provider);

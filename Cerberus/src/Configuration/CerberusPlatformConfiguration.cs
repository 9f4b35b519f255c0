/*
 * Exposes one compile-time constant, the product key for platform integration.
 */
namespace Cerberus.Configuration;

public static class CerberusPlatformConfiguration
{
    public const string ProductKey = "pk_YOUR_PRODUCT_KEY";
}

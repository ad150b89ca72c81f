// SCAFFOLD: replaced by the real implementation.
namespace MediaBridge.Models;
internal static class AppleProductCatalog
{
    internal static string GetFriendlyModelName(string productType) => throw new NotImplementedException();
}

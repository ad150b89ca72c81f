// SCAFFOLD: replaced by the real implementation.
namespace MediaBridge.ViewModels;
public sealed class MainViewModel
{
}

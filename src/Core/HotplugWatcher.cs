namespace Selrivio.Core;
// SKELETON (issue 4)
public sealed class HotplugWatcher
{
    public event Action? Changed;
}

// SKELETON (issue 10): compile-only placeholders, replaced by the real members.
using Avalonia.Controls;

namespace Selrivio;

public partial class ReportPane : UserControl
{
    public void PreviewForDump(bool failVariant) { }
}

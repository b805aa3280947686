using System.ComponentModel;
using Avalonia.Media;

namespace Selrivio.Core;

public sealed partial class AppState : INotifyPropertyChanged
{
    /// <summary>
    /// One row of an output display's config panel: the display, its selection
    /// radio and the per-row toggles, with the brushes the row paints with.
    /// </summary>
    public sealed partial record DisplayRow
    {
        /// <summary>
        /// Static, so every row shares these brushes. Eight-digit codes are #AARRGGBB: #8CFFFFFF is
        /// white at 140/255, about 55% opacity, and #29E6B85A is the gold at about 16%.
        /// </summary>
        static readonly IBrush Gold     = new SolidColorBrush(Color.Parse("#E6B85A"));
        static readonly IBrush Dim      = new SolidColorBrush(Color.Parse("#8CFFFFFF"));
        static readonly IBrush GoldFill = new SolidColorBrush(Color.Parse("#29E6B85A"));
        static readonly IBrush GoldBorder = new SolidColorBrush(Color.Parse("#CCE6B85A"));
        static readonly IBrush DarkFill = new SolidColorBrush(Color.Parse("#99140E1C"));
        static readonly IBrush GreyBorder = new SolidColorBrush(Color.Parse("#99737373"));
        static readonly IBrush White70  = new SolidColorBrush(Color.Parse("#B3FFFFFF"));

        public IBrush RadioBrush => Selected ? Gold : Dim;
        public IBrush OverrideFg => OverrideOn ? Gold : White70;
        public IBrush OverrideBg => OverrideOn ? GoldFill : DarkFill;
        public IBrush OverrideBorder => OverrideOn ? GoldBorder : GreyBorder;
    }

    /// <summary>One choice in the output windowing popup: a submode, or an
    /// entry without one (`Mode` null).</summary>
    public sealed record OutputModeOption(string Label, DisplayModes.Mode? Mode)
    {
        /// <summary>
        /// Records otherwise print their members, so this makes a control that shows the item as
        /// text display only the label, even when Mode is null.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Indexer over the localizer that returns wrapped text.</summary>
    public sealed class WrappedLoc
    {
        readonly Loc _l;

        public WrappedLoc(Loc l) => _l = l;

        /// <summary>
        /// Lets bindings look up text by key and get the wrapped form.
        /// </summary>
        public string this[string key] => _l.Wrapped(key);
    }

    /// <summary>Banner palette.</summary>
    sealed record BannerBrushes(IBrush Accent, IBrush Chip, IBrush Bg, IBrush Border, IBrush Upgrade, BoxShadows UpgradeShadow);
}

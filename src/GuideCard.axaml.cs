/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Selrivio
{
    public partial class GuideCard : UserControl
    {
        public GuideCard()
        {
            InitializeComponent();
        }
    }
}

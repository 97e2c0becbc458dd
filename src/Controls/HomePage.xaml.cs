/*
 * Home page whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace CellTool.Controls
{
    public partial class HomePage : UserControl
    {
        public HomePage() { InitializeComponent(); }
    }
}

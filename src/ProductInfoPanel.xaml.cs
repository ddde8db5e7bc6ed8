/*
 * Code-behind for a user control whose only step is loading its XAML content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GaldaBex.Boundaries;
using GaldaBex.Utils;

namespace GaldaBex
{
    public partial class ProductInfoPanel : UserControl
    {
        public ProductInfoPanel()
        {
            InitializeComponent();
        }
    }
}

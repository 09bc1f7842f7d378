/*
 * An empty window that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace SmartNodeOps.Options
{
    public partial class Window1 : Window
    {
        public Window1()
        {
            InitializeComponent();
        }
    }
}

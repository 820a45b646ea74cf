/*
 * Report container whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace CalnoLor.Native.Views
{
    public partial class ReportsView : UserControl
    {
        public ReportsView()
        {
            InitializeComponent();
        }
    }
}

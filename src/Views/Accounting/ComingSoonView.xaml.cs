/*
 * Wraps a placeholder view whose Title, Subtitle and Icon properties read and write the text of
 * three text blocks directly, with no stored state of their own.
 */
using System.Windows.Controls;

namespace CalnoLor.Native.Views.Accounting
{
    public partial class ComingSoonView : UserControl
    {
        public ComingSoonView()
        {
            InitializeComponent();
        }

        public string Title
        {
            get => TitleText.Text;
            set => TitleText.Text = value;
        }

        public string Subtitle
        {
            get => SubtitleText.Text;
            set => SubtitleText.Text = value;
        }

        public string Icon
        {
            get => IconText.Text;
            set => IconText.Text = value;
        }
    }
}

/*
 * Modal prompt that shows a title, label and starting text given by the caller and focuses the box
 * once loaded. It closes with a true result only when the input is not blank, and callers read the
 * trimmed text from Value.
 */
using System.Windows;

namespace CalnoLor.Native.Views;

public partial class SimpleInputWindow : Window
{
    public string Value => InputBox.Text.Trim();

    public SimpleInputWindow(string title, string label, string initialValue = "")
    {
        InitializeComponent();
        Title = title;
        LabelText.Text = label;
        InputBox.Text = initialValue;
        Loaded += (_, _) => InputBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(InputBox.Text))
        {
            MessageBox.Show("لطفاً یه مقدار وارد کنید.");
            return;
        }
        DialogResult = true;
    }
}

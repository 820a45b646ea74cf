/*
 * Shows couriers from the local database in a grid, writes a courier's availability back after a
 * cell edit, and reloads the whole list whenever the edit dialog returns true, whether it was
 * opened for a new courier or for the selected one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Views
{
    public partial class CouriersView : UserControl
    {
        public CouriersView()
        {
            InitializeComponent();
            Grid.ItemsSource = App.Db.GetCouriers(true);
        }

        private void Grid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            if (e.Row.Item is Courier courier)
            {
                // The write is queued on the dispatcher because this event fires before the grid
                // commits the edited value into the courier, so reading IsAvailable immediately
                // could return the old value.
                Dispatcher.BeginInvoke(new System.Action(() =>
                    App.Db.SetCourierAvailability(courier.Id, courier.IsAvailable)));
            }
        }

        private void NewCourier_Click(object sender, RoutedEventArgs e)
        {
            var w = new CourierEditWindow(null) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true)
                Grid.ItemsSource = App.Db.GetCouriers(true);
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem is not Courier courier) return;
            var w = new CourierEditWindow(courier) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true)
                Grid.ItemsSource = App.Db.GetCouriers(true);
        }
    }
}

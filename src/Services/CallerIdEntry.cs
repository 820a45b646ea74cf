/*
 * Represents one incoming caller-ID record. Only Seen raises PropertyChanged, so bound views
 * update when an entry is marked seen; changes to the other properties after binding are not
 * announced.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace CalnoLor.Native.Services
{
    public class CallerIdEntry : INotifyPropertyChanged
    {
        private bool _seen;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; set; }
        public string OriginalNumber { get; set; }
        public string Key { get; set; } = "";
        public string Number { get; set; } = "";
        public DateTime ReceivedAt { get; set; }

        public bool Seen
        {
            get => _seen;
            set
            {
                _seen = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Seen)));
            }
        }

        /// <summary>
        /// 24-hour clock with seconds, e.g. 14:05:09.
        /// </summary>
        public string TimeLabel => ReceivedAt.ToString("HH:mm:ss");
    }
}

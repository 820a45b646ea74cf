namespace CalnoLor.Native.Services
{
    /// <summary>
    /// Payload of SyncCompleted; Message is filled only on failure, and IsFullSync tells a full
    /// round from a delta round.
    /// </summary>
    public class SyncEventArgs : System.EventArgs
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// When false, the sync covered only a single order.
        /// </summary>
        public bool IsFullSync { get; set; } // بیانگر اینکه همگام سازی کامل بوده یا فقط محدود به یک سفارش
    }

    public class OrderLocationChangedEventArgs : System.EventArgs
    {
        public int LocalOrderId { get; set; }
        /// <summary>
        /// Null when no position is available.
        /// </summary>
        public double? Lat { get; set; }
        public double? Lng { get; set; }
    }
}

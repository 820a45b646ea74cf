/*
 * Keeps two shared, bindable lists of caller-ID entries, Unseen and Seen, plus a set of keys the
 * user marked seen in this session. Apply rebuilds both lists from a fresh batch of entries,
 * treating locally seen keys as seen even when the batch says otherwise. MarkSeen moves entries
 * into Seen and announces the affected keys through SeenMarked. Reset clears all three stores.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace CalnoLor.Native.Services
{
    public static class CallerIdStore
    {
        public static event Action<IReadOnlyCollection<string>> SeenMarked;
        private const int MaxSeenKept = 300;

        public static void Apply(IList<CallerIdEntry> fromFile)
        {
            var unseen = new List<CallerIdEntry>();
            var seen = new List<CallerIdEntry>();

            foreach (CallerIdEntry e in fromFile)
            {
                // Keys remembered in _locallySeen override the batch, so an entry stays seen even
                // if the batch still reports it unseen.
                if (e.Seen || _locallySeen.Contains(e.Key))
                {
                    e.Seen = true;
                    seen.Add(e);
                }
                else
                {
                    unseen.Add(e);
                }
            }

            SyncCollection(Unseen, unseen);
            // Only the first 300 seen entries of the batch, in batch order, are kept.
            SyncCollection(Seen, seen.Take(MaxSeenKept).ToList());
        }

        public static void Reset()
        {
            Unseen.Clear();
            Seen.Clear();
            _locallySeen.Clear();
        }

        /// <summary>
        /// Every unseen entry with the same Number or Key is marked together with the given one.
        /// Processing them oldest first and inserting each at index 0 leaves the newest at the top
        /// of Seen. The keys are reported in that same oldest-first order.
        /// </summary>
        public static void MarkSeen(CallerIdEntry entry)
        {
            var targets = Unseen.Where(x => x.Number == entry.Number || x.Key == entry.Key).ToList();
            if (!targets.Contains(entry))
                targets.Add(entry);

            var keys = new List<string>();
            foreach (CallerIdEntry target in targets.OrderBy(x => x.ReceivedAt))
            {
                keys.Add(target.Key);
                _locallySeen.Add(target.Key);
                target.Seen = true;
                Unseen.Remove(target);

                if (!Seen.Any(x => x.Key == target.Key))
                    Seen.Insert(0, target);
            }

            while (Seen.Count > MaxSeenKept)
                Seen.RemoveAt(Seen.Count - 1);

            SeenMarked?.Invoke(keys);
        }

        /// <summary>
        /// Changes the target in place and matches entries by Key, so objects already present stay
        /// in place and only missing ones are inserted. Removal walks backward so RemoveAt does not
        /// skip items. Example: target [A, C] with desired [A, B, C] inserts B at index 1. Existing
        /// entries are not reordered, and a duplicate key in desired is inserted only once.
        /// </summary>
        private static void SyncCollection(ObservableCollection<CallerIdEntry> target, IList<CallerIdEntry> desired)
        {
            var desiredKeys = new HashSet<string>(desired.Select(x => x.Key));

            for (int i = target.Count - 1; i >= 0; i--)
            {
                if (!desiredKeys.Contains(target[i].Key))
                    target.RemoveAt(i);
            }

            var presentKeys = new HashSet<string>(target.Select(x => x.Key));
            for (int i = 0; i < desired.Count; i++)
            {
                if (!presentKeys.Contains(desired[i].Key))
                {
                    target.Insert(Math.Min(i, target.Count), desired[i]);
                    presentKeys.Add(desired[i].Key);
                }
            }
        }

        public static ObservableCollection<CallerIdEntry> Unseen { get; } = new ObservableCollection<CallerIdEntry>();
        public static ObservableCollection<CallerIdEntry> Seen { get; } = new ObservableCollection<CallerIdEntry>();

        private static readonly HashSet<string> _locallySeen = new HashSet<string>();

        /// <summary>
        /// Keeps ASCII, Arabic-Indic and Extended Arabic-Indic digits, mapping the latter two to
        /// ASCII, and drops every other character. It then rewrites the leading prefix. For
        /// example, "+98 912 345 6789" gives the digits 989123456789 and becomes 09123456789, as do
        /// 00989123456789 and 9123456789.
        /// </summary>
        public static string NormalizeToLocalFormat(string raw)
        {
            var sb = new StringBuilder();
            string source = raw ?? "";
            foreach (char ch in source)
            {
                if (ch >= '0' && ch <= '9')
                    sb.Append(ch);
                else if (ch >= '\u06F0' && ch <= '\u06F9')
                    sb.Append((char)('0' + (ch - '\u06F0')));
                else if (ch >= '\u0660' && ch <= '\u0669')
                    sb.Append((char)('0' + (ch - '\u0660')));
            }
            string digits = sb.ToString();

            // The 0098 check must come before the plain leading-zero check, which would otherwise
            // return the number unchanged.
            if (digits.StartsWith("0098") && digits.Length > 4)
                return "0" + digits.Substring(4);
            if (digits.StartsWith("0"))
                return digits;
            if (digits.StartsWith("98") && digits.Length >= 11)
                return "0" + digits.Substring(2);
            if (digits.Length == 10 && digits.StartsWith("9"))
                return "0" + digits;
            return digits;
        }
    }
}

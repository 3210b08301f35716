/*
 * Records outgoing commands, incoming responses and free-text notes against one stopwatch started
 * at construction, then renders them as merged, time-ordered records. OnSendStarted and
 * OnReceiveComplete store byte sequences only while IsLogging is true, but LogNote stores notes
 * regardless. Each entry holds elapsed stopwatch ticks, and the read-only properties turn these
 * into wall-clock times by adding them to StartedAt. Every property re-runs its query on each
 * read, so results include entries logged since the last read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DORRAVEL.Comms.Managed
{
    public class CommandLogger : INotatingTransportLogger
    {
        /// <summary>
        /// The time when this instance was instantiated (and thus when logs start accumulating)
        /// </summary>
        public DateTime StartedAt { get; } = DateTime.Now;

        /// <summary>
        /// Starts false, so only notes are recorded until a caller sets it.
        /// </summary>
        public bool IsLogging { get; set; }

        /// <summary>
        /// Elapsed.Ticks counts TimeSpan ticks of 100 ns, the same unit DateTime.AddTicks takes, so
        /// StartedAt plus an entry's ticks gives its time.
        /// </summary>
        Stopwatch stopwatch = Stopwatch.StartNew();
        List<Tuple<long, IEnumerable<byte>>> loggedCommands = new List<Tuple<long, IEnumerable<byte>>>();
        List<Tuple<long, IEnumerable<byte>>> loggedResponses = new List<Tuple<long, IEnumerable<byte>>>();
        List<Tuple<long, string>> loggedNotes = new List<Tuple<long, string>>();

        private Tuple<DateTime, MessageDirection, IEnumerable<byte>> AsIncomingExternalRecord(Tuple<long, IEnumerable<byte>> r)
            => new Tuple<DateTime, MessageDirection, IEnumerable<byte>>(StartedAt.AddTicks(r.Item1), MessageDirection.In, r.Item2);
        private Tuple<DateTime, MessageDirection, IEnumerable<byte>> AsOutgoingExternalRecord(Tuple<long, IEnumerable<byte>> r)
            => new Tuple<DateTime, MessageDirection, IEnumerable<byte>>(StartedAt.AddTicks(r.Item1), MessageDirection.Out, r.Item2);

        public IEnumerable<Tuple<DateTime, MessageDirection, IEnumerable<byte>>> LoggedCommands
            => loggedCommands.Select(AsOutgoingExternalRecord);

        public IEnumerable<Tuple<DateTime, MessageDirection, IEnumerable<byte>>> LoggedResponses
            => loggedResponses.Select(AsIncomingExternalRecord);
        
        /// <summary>
        /// Ties on time are sorted by MessageDirection, where In (0) comes before Out (1), so a
        /// response and a command logged at the same tick list the response first.
        /// </summary>
        public IEnumerable<Tuple<DateTime, MessageDirection, IEnumerable<byte>>> LoggedTraffic
            => LoggedCommands.Concat(LoggedResponses).OrderBy(r => r.Item1).ThenBy(r => r.Item2);

        /// <summary>
        /// Each byte is written as two uppercase hex digits separated by spaces, so bytes 0x0A and
        /// 0xFF in a command give "(Out): 0A FF".
        /// </summary>
        public IEnumerable<Tuple<DateTime, string>> LoggedTrafficDumps => LoggedTraffic
            .Select(r => Tuple.Create(r.Item1,
                $"({r.Item2}): {string.Join(" ", r.Item3.Select(b => b.ToString("X2")))}"));

        public IEnumerable<Tuple<DateTime, string>> LoggedAnnotatedTrafficDumps => LoggedTrafficDumps
            .Concat(loggedNotes.Select(t => Tuple.Create(StartedAt.AddTicks(t.Item1), t.Item2)))
            .OrderBy(t => t.Item1);

        public string StringRecordTrafficOnly
            => string.Join(Environment.NewLine,
                LoggedTraffic.Select(r =>
                    $"{r.Item1} ({r.Item2}): {string.Join(" ", r.Item3.Select(b => b.ToString("X2")))}"));

        /// <summary>
        /// Joins the tuples themselves, so each line takes Tuple's default text form holding both
        /// the time and the dump.
        /// </summary>
        public string StringRecordFull => string.Join(Environment.NewLine, LoggedAnnotatedTrafficDumps);

        public void OnReceiveComplete(IEnumerable<byte> receivedResponse)
        {
            if (IsLogging)
            {
                loggedResponses.Add(new Tuple<long, IEnumerable<byte>>(stopwatch.Elapsed.Ticks, receivedResponse));
            }
        }

        public void OnSendStarted(IEnumerable<byte> commandToSend)
        {
            if (IsLogging)
            {
                loggedCommands.Add(new Tuple<long, IEnumerable<byte>>(stopwatch.Elapsed.Ticks, commandToSend));
            }
        }

        public void OnReceiveStarted()
        {
        }

        public void OnSendComplete()
        {
        }

        public void LogNote(string note)
        {
            loggedNotes.Add(Tuple.Create(stopwatch.Elapsed.Ticks, note));
        }

        public enum MessageDirection {  In, Out }
    }
}

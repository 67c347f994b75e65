/*
 * Lets one piece of work at a time own a job: Begin hands out a ticket and cancels the ticket
 * before it, so work left over from an earlier run can see that it is stale and stop writing.
 */
using System.Threading;

namespace Services.Utils
{
    public class TaskGuard
    {
        private readonly object _gate = new object();
        private Ticket _current;

        public class Ticket
        {
            internal readonly CancellationTokenSource Source = new CancellationTokenSource();

            public CancellationToken Token => Source.Token;
        }

        public Ticket Begin()
        {
            var ticket = new Ticket();
            Ticket previous;
            lock (_gate)
            {
                previous = _current;
                _current = ticket;
            }
            previous?.Source.Cancel();
            return ticket;
        }

        /// <summary>Cancels the current ticket; no ticket is current afterwards.</summary>
        public void Cancel()
        {
            Ticket previous;
            lock (_gate)
            {
                previous = _current;
                _current = null;
            }
            previous?.Source.Cancel();
        }

        public bool IsCurrent(Ticket ticket)
        {
            lock (_gate)
                return ticket != null && ReferenceEquals(ticket, _current) && !ticket.Token.IsCancellationRequested;
        }
    }
}

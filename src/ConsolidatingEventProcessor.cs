using System;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

public class ConsolidatingEventProcessor<TEventArgs>
{
    private readonly FSharpEvent<Tuple<object, TEventArgs>[]> eventsReceived = new FSharpEvent<Tuple<object, TEventArgs>[]>();

    private readonly object lockobj = new object();

    private readonly int sleepDuration = 50;

    internal bool running = false; //not running at first
    internal FSharpList<Tuple<object, TEventArgs>> queue = FSharpList<Tuple<object, TEventArgs>>.Empty; //empty list at first

    public event FSharpHandler<Tuple<object, TEventArgs>[]> EventsReceived
    {
        add { eventsReceived.Publish.AddHandler(value); }
        remove { eventsReceived.Publish.RemoveHandler(value); }
    }

    internal bool refEquals<T>(T x, T y)
    {
        return object.ReferenceEquals(x, y);
    }

    public void HandleEvent(object sender, TEventArgs args)
    {
        lock (lockobj)
        {
            // Prepending is constant time.
            queue = FSharpList<Tuple<object, TEventArgs>>.Cons(new Tuple<object, TEventArgs>(sender, args), queue); // add to queue
            if (!running) // if we aren't running, start running
            {
                running = true;
                Task.Run(() => RunAsync());
            }
        }
    }

    //consume queue
    private async Task RunAsync()
    {
        FSharpList<Tuple<object, TEventArgs>> previous = queue;
        FSharpList<Tuple<object, TEventArgs>> result = null;

        // the loop only stops once the queue hasn't changed at all since the last check,
        // so if events keep arriving faster than the sleep duration this loop never exits
        while (result == null)
        {
            await Task.Delay(sleepDuration);

            lock (lockobj)
            {
                // Cons allocates a new list node for every event, so an unchanged reference means
                // no event arrived during the last delay.
                if (refEquals(previous, queue))
                {
                    result = queue;
                    // Emptied in the same lock as the snapshot, so later events form the next
                    // batch.
                    queue = FSharpList<Tuple<object, TEventArgs>>.Empty;
                }
                previous = queue;
                if (result != null)
                {
                    // Cleared under the same lock that HandleEvent checks, so an event arriving
                    // after this starts a fresh runner and only one runner exists at a time.
                    running = false;
                }
            }

            if (result != null)
            {
                // Cons prepends, so reversing restores arrival order. Handlers run outside the
                // lock, so they never block HandleEvent.
                eventsReceived.Trigger(ArrayModule.OfList(ListModule.Reverse(result)));
            }
        }
    }
}

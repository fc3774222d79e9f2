/*
 * Tests for a processor that collects events passed to HandleEvent and raises them together
 * through EventsReceived as arrays of sender and value tuples. Each test hooks handlers, feeds
 * events, waits on a completion source or semaphore for a batch, then checks what arrived.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Control;
using Xunit;

public class ConsolidatingEventProcessorTests
{
    /// <summary>
    /// Bounds every wait so a failing test ends instead of hanging.
    /// </summary>
    private static readonly TimeSpan timeout = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task BurstArrivesAsOneBatchInArrivalOrder()
    {
        ConsolidatingEventProcessor<string> processor = new ConsolidatingEventProcessor<string>();
        // TrySetResult keeps only the first batch, so a burst split in two would fail the equality
        // check with fewer than six items.
        TaskCompletionSource<Tuple<object, string>[]> batch = new TaskCompletionSource<Tuple<object, string>[]>();
        processor.EventsReceived += (sender, events) => batch.TrySetResult(events);
        // Alternating senders makes the order check cover senders too, e.g. i = 3 gives senders[1]
        // with "3".
        object[] senders = { new object(), new object() };
        Tuple<object, string>[] expected = new Tuple<object, string>[6];

        // 15 ms apart: well under the 50 ms quiet time, but the burst outlasts it.
        for (int i = 0; i < expected.Length; i++)
        {
            expected[i] = Tuple.Create(senders[i % 2], i.ToString());
            processor.HandleEvent(expected[i].Item1, expected[i].Item2);
            Thread.Sleep(15);
        }

        Assert.Equal(expected, await batch.Task.WaitAsync(timeout));
    }

    [Fact]
    public async Task EventDuringHandlersFormsNextBatchAndNoBatchRepeats()
    {
        ConsolidatingEventProcessor<string> processor = new ConsolidatingEventProcessor<string>();
        ConcurrentQueue<string[]> batches = new ConcurrentQueue<string[]>();
        SemaphoreSlim raised = new SemaphoreSlim(0);
        ManualResetEventSlim release = new ManualResetEventSlim();
        // The handler blocks until release is set, so "b" arrives while the first batch is still
        // being handled.
        processor.EventsReceived += (sender, events) =>
        {
            batches.Enqueue(Array.ConvertAll(events, e => e.Item2));
            raised.Release();
            release.Wait(timeout);
        };

        processor.HandleEvent("s", "a");
        Assert.True(await raised.WaitAsync(timeout));
        processor.HandleEvent("s", "b");
        release.Set();
        Assert.True(await raised.WaitAsync(timeout));
        // Gives any repeated or extra batch time to appear before asserting exactly two.
        await Task.Delay(200);

        Assert.Equal(new[] { new[] { "a" }, new[] { "b" } }, batches);
    }

    [Fact]
    public async Task RemovedHandlerGetsNoMoreBatches()
    {
        ConsolidatingEventProcessor<string> processor = new ConsolidatingEventProcessor<string>();
        int removedCalls = 0;
        // Kept in a variable so the same delegate instance can be removed later.
        FSharpHandler<Tuple<object, string>[]> removed = (sender, events) => Interlocked.Increment(ref removedCalls);
        TaskCompletionSource<Tuple<object, string>[]> kept = new TaskCompletionSource<Tuple<object, string>[]>();
        processor.EventsReceived += removed;
        processor.EventsReceived += (sender, events) => kept.TrySetResult(events);
        processor.EventsReceived -= removed;

        processor.HandleEvent("s", "a");

        // A batch reaching the kept handler shows raising happened, so a zero count means the
        // removed handler was skipped.
        await kept.Task.WaitAsync(timeout);
        Assert.Equal(0, removedCalls);
    }
}

/*
 * Checks the bounded queue's two kinds of access: Offer and Peek return false at once when it is
 * full or empty, while Enqueue and Dequeue block until space or data appears, with first-in
 * first-out order kept throughout.
 */
using System.Threading.Tasks;
using SimpleUdpMediaClient.Collections;
using Xunit;

namespace SimpleUdpMediaClient.Tests
{
    public class BlockingQueueTests
    {
        [Fact]
        public void KeepsOrderAndOfferAndPeekSayFalseInsteadOfWaiting()
        {
            BlockingQueue<int> queue = new BlockingQueue<int>(2);
            int element;
            Assert.False(queue.Peek(out element));
            Assert.True(queue.Offer(1));
            queue.Enqueue(2);
            Assert.False(queue.Offer(3));
            Assert.Equal(2, queue.Count());
            Assert.Equal(1, queue.Dequeue());
            Assert.True(queue.Peek(out element));
            Assert.Equal(2, element);
            // Zero here shows that Peek took away the element it returned, as Dequeue would.
            Assert.Equal(0, queue.Count());
        }

        [Fact]
        public void DequeueWaitsForDataAndEnqueueWaitsForSpace()
        {
            BlockingQueue<int> queue = new BlockingQueue<int>(1);
            Task<int> dequeue = Task.Run(() => queue.Dequeue());
            // The 200 ms waits only show that the call is still blocked at that moment; the 5 s
            // waits bound how long its wake-up may take.
            Assert.False(dequeue.Wait(200));
            queue.Enqueue(5);
            Assert.True(dequeue.Wait(5000));
            Assert.Equal(5, dequeue.Result);

            queue.Enqueue(6);
            Task enqueue = Task.Run(() => queue.Enqueue(7));
            Assert.False(enqueue.Wait(200));
            Assert.Equal(6, queue.Dequeue());
            Assert.True(enqueue.Wait(5000));
            Assert.Equal(7, queue.Dequeue());
        }
    }
}

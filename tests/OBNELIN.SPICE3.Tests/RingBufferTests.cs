using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class RingBufferTests
{
    [Fact]
    public void ClearWhileAReaderWaitsLetsTheWriterIn()
    {
        var buffer = new RingBuffer<int>(4);
        var reader = Task.Run(() => buffer.Read(10000));
        Thread.Sleep(200);
        var clear = Task.Run(buffer.Clear);
        Thread.Sleep(200);

        // The reader waits for an item; the write must reach it before its timeout.
        Assert.True(Task.Run(() => buffer.Write(7)).Wait(5000), "Write blocked while Clear waited for the reader.");
        Assert.Equal(7, reader.Result);
        Assert.True(clear.Wait(5000));
    }

    [Fact]
    public void TwoWritersThatFitOnlyOneAtATimeNeverBothWrite()
    {
        for (var round = 0; round < 20000; round++)
        {
            // Each block of 3 fits the empty buffer of 4 alone, but not both together.
            var buffer = new RingBuffer<int>(4);
            var start = new Barrier(2);
            void Writer(int value) { start.SignalAndWait(); try { buffer.Write(new[] { value, value, value }, 0, 3); } catch (System.IndexOutOfRangeException) { } }
            var other = Task.Run(() => Writer(2));
            Writer(1);
            other.Wait();

            // One block and the one item left of the other; an overrun wraps the head past the tail.
            Assert.Equal(4, buffer.Count);
        }
    }
}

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
}

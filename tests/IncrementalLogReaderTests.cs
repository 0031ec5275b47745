/*
 * Checks that IncrementalLogReader returns only complete lines added since its last call, keeping
 * its read position across calls on the same path. It reports through WasReset when it read from
 * the start of the file. Each test gets its own temporary file, deleted on dispose.
 */
using MalowaneJajca;
using Xunit;

namespace MalowaneJajca.Tests;

public class IncrementalLogReaderTests : IDisposable
{
    private readonly string path = Path.GetTempFileName();

    public void Dispose() => File.Delete(path);

    [Fact]
    public void HoldsBackAnUnfinishedLineAndDropsCarriageReturns()
    {
        var reader = new IncrementalLogReader();
        File.WriteAllText(path, "first\r\nsec");
        // "sec" has no newline yet, so it is held back and joined with "ond" on the next read.
        Assert.Equal(new[] { "first" }, reader.ReadLines(path));
        Assert.True(reader.WasReset);
        File.AppendAllText(path, "ond\r\nthird\n");
        Assert.Equal(new[] { "second", "third" }, reader.ReadLines(path));
        Assert.False(reader.WasReset);
        Assert.Empty(reader.ReadLines(path));
    }

    [Fact]
    public void ReadsAShrunkFileAgainFromItsStart()
    {
        var reader = new IncrementalLogReader();
        File.WriteAllText(path, "a long first line\n");
        reader.ReadLines(path);
        File.WriteAllText(path, "new\n");
        Assert.Equal(new[] { "new" }, reader.ReadLines(path));
        // A file now shorter than the saved position is read again from its beginning.
        Assert.True(reader.WasReset);
    }

    [Fact]
    public void StartAtEndSkipsWhatANewFileAlreadyHolds()
    {
        // Passing true makes the first read skip the existing content instead of returning it.
        var reader = new IncrementalLogReader(true);
        File.WriteAllText(path, "old\n");
        Assert.Empty(reader.ReadLines(path));
        File.AppendAllText(path, "new\n");
        Assert.Equal(new[] { "new" }, reader.ReadLines(path));
    }
}

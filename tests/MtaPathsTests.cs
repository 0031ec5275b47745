/*
 * Covers MtaPaths. Normalize trims spaces and surrounding quotes and rejects blank or relative
 * input, and LogsDirectory resolves where an MTA install keeps its logs from several starting
 * folders. A temporary directory serves as the root and is deleted with everything under it.
 */
using MalowaneJajca;
using Xunit;

namespace MalowaneJajca.Tests;

public class MtaPathsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("mta-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void NormalizeStripsQuotesAndRefusesBlankOrRelativePaths()
    {
        Assert.Equal(root, MtaPaths.Normalize("  \"" + root + "\"  "));
        Assert.Throws<InvalidDataException>(() => MtaPaths.Normalize("  \"\" "));
        Assert.Throws<InvalidDataException>(() => MtaPaths.Normalize("MTA/logs"));
    }

    [Fact]
    public void LogsDirectoryFindsTheLogsFolderOfAnInstall()
    {
        var logs = Directory.CreateDirectory(Path.Combine(root, "logs")).FullName;
        // A folder already named logs is returned unchanged.
        Assert.Equal(logs, MtaPaths.LogsDirectory(logs));
        // An MTA subfolder wins over a logs folder beside it.
        Directory.CreateDirectory(Path.Combine(root, "MTA"));
        Assert.Equal(Path.Combine(root, "MTA", "logs"), MtaPaths.LogsDirectory(root));

        var mta = Directory.CreateDirectory(Path.Combine(root, "other", "MTA")).FullName;
        // Given the MTA folder itself, the result is its logs child.
        Assert.Equal(Path.Combine(mta, "logs"), MtaPaths.LogsDirectory(mta));

        var onlyLogs = Directory.CreateDirectory(Path.Combine(root, "game", "logs")).Parent!.FullName;
        // Parent of the created logs folder, so the input holds logs but no MTA folder.
        Assert.Equal(Path.Combine(onlyLogs, "logs"), MtaPaths.LogsDirectory(onlyLogs));

        var empty = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;
        // With neither folder present, the MTA/logs path is still returned even though it does not
        // exist.
        Assert.Equal(Path.Combine(empty, "MTA", "logs"), MtaPaths.LogsDirectory(empty));
    }
}

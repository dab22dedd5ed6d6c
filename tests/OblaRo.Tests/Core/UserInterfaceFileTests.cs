/*
 * Round-trips UserInterfaceFile in a temporary folder: a read before any file exists gives a state
 * with every field null, and a state written there is read back equal, field by field. The finally
 * block removes the folder whether or not the assertions pass.
 */
using OblaRo.Drawing;
using OblaRo.Settings;

namespace OblaRo.Tests.Core;

/// <summary>The state of the user interface that the program reads at start and writes at shutdown.</summary>
public class UserInterfaceFileTests
{
    [Fact]
    public void TheStateWrittenAtShutdownIsReadBackAtTheNextStartAndAFirstStartGetsAnEmptyState()
    {
        // A fresh GUID in "N" form names a folder that does not exist yet, so the first read finds
        // no file.
        var folder = Path.Combine(Path.GetTempPath(), "oblaro-ui-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(folder, "user-interface.json");
        try
        {
            var first = UserInterfaceFile.Read(file);
            Assert.Null(first.ThemeId);
            Assert.Null(first.ThemeAccent);
            Assert.Null(first.MainWindow);

            UserInterfaceFile.Write(file, new UserInterfaceState
            {
                ThemeId = "Onyx.Dark",
                ThemeAccent = new Color("#8033CC88"),
                MainWindow = new WindowPlacement(-1200, 40, 1100, 760, true)
            });
            var read = UserInterfaceFile.Read(file);

            Assert.Equal("Onyx.Dark", read.ThemeId);
            Assert.Equal(new Color("#8033CC88"), read.ThemeAccent);
            Assert.Equal(new WindowPlacement(-1200, 40, 1100, 760, true), read.MainWindow);
        }
        finally
        {
            // The check is needed because the folder may not exist if the test failed before the
            // write.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }
}

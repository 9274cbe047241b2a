/*
 * Checks what loading does once: every bound setting is written to the file under its section, the
 * load message appears once, and the board zoom patch has run.
 */
using System.IO;
using SoDCaseboardExpanded;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Load_writes_every_setting_to_the_file_and_the_patches_run()
    {
        var b = Game.Start();
        var text = File.ReadAllText(Game.Cfg);
        string[][] bound =
        {
            new[] { "Cases", "MaxOpenCases" }, new[] { "CaseBar", "SortOrder" }, new[] { "CaseBar", "PinKey" },
            new[] { "CaseBar", "PinModifier" }, new[] { "CaseBar", "InvertTabScroll" }, new[] { "CaseBar", "MinButtonWidth" },
            new[] { "Board", "BoardScale" }, new[] { "Board", "PadMoveSpeed" }, new[] { "Board", "BatchMove" },
            new[] { "Murders", "OneCasePerMurder" }, new[] { "Debug", "DragProbe" },
        };
        // The key is matched after a newline, so it must start a line rather than end a longer
        // key.
        foreach (var sk in bound)
        {
            Assert.Contains("[" + sk[0] + "]", text);
            Assert.Contains("\n" + sk[1] + " = ", text);
        }
        // Exactly one load line appears, even though every test calls Game.Start.
        Assert.Equal(1, Game.Logged("Caseboard Expanded 1.4.33 loaded"));
        // ZoomContent.Awake ran the ZoomWatch patch, so BoardSizer found and grew the board.
        Assert.Contains(b.Zoom, ZoomWatch.All);
        Assert.Same(b.Zoom, BoardSizer.Board);
    }
}

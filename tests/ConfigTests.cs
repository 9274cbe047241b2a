/*
 * Checks that settings edited in the config file while playing are read back, but only once the
 * file's write stamp has held across checks. Each edit sets the stamp by hand, so every edit is
 * seen as distinct.
 */
using System;
using System.IO;
using SoDCaseboardExpanded;
using UnityEngine;
using Xunit;

public class ConfigTests
{
    /// <summary>
    /// Ten minutes ahead, so stamps set by Edit never collide with a stamp the file got from a real
    /// write.
    /// </summary>
    static readonly DateTime Stamp = DateTime.UtcNow.AddMinutes(10);

    static string Edit(string from, string to, int second)
    {
        var text = File.ReadAllText(Game.Cfg).Replace(from, to);
        File.WriteAllText(Game.Cfg, text);
        // Each edit gets its own stamp, whole seconds after Stamp.
        File.SetLastWriteTimeUtc(Game.Cfg, Stamp.AddSeconds(second));
        return text;
    }

    [Fact]
    public void Settings_edited_while_playing_are_read_once_the_stamp_holds()
    {
        Game.Start();
        Frames.Run(2.1f);
        Edit("BoardScale = 3", "BoardScale = 2", 0);
        var text = Edit("SortOrder = Newest", "SortOrder = Oldest", 1);
        // Both edits are read after the stamp settles and are reported together in one log line.
        // The file is only read, not rewritten.
        Frames.Run(2.5f);
        Assert.Equal(2f, Plugin.BoardScale.Value);
        Assert.Equal("Oldest", Plugin.SortOrder.Value);
        Assert.Equal(1, Game.Logged("[CONFIG] settings changed while playing: Board/BoardScale, CaseBar/SortOrder"));
        Assert.Equal(text, File.ReadAllText(Game.Cfg));
    }

    [Fact]
    public void A_stamp_seen_only_once_changes_nothing()
    {
        Game.Start();
        Frames.Run(2.1f);
        for (int i = 0; i < 8; i++)
        {
            // Only the first edit changes the text. The other seven change only the stamp, once
            // every 0.6 seconds.
            Edit(i == 0 ? "SortOrder = Newest" : "SortOrder = Vanilla", "SortOrder = Vanilla", 100 + i);
            Frames.Run(0.6f);
        }
        // A stamp that changes at every check is never applied. After 2.5 quiet seconds it holds
        // and the edit is read.
        Assert.Equal("Newest", Plugin.SortOrder.Value);
        Frames.Run(2.5f);
        Assert.Equal("Vanilla", Plugin.SortOrder.Value);
    }
}

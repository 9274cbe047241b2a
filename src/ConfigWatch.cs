/*
 * Polls the plugin's settings file for a new write stamp and reloads it in place once the stamp
 * holds steady over two checks. Start stores the file and logger, adds a change listener and adds
 * a component whose Update drives Tick every frame. The static fields carry the last loaded stamp,
 * the candidate stamp and the next check time from frame to frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoDCaseboardExpanded;

/// <summary>
/// Picks up a change to the settings file while the game is running.
///
/// SaveOnConfigSet has to come off while this reads, or Reload() writes every
/// current value straight back to the file it just read.
///
/// The file's modification time is checked about once a second. A new stamp
/// has to show up twice running before anything happens, so a file that is
/// still being written is left alone until it settles. The settings that
/// changed while reading are logged.
///</summary>
internal static class ConfigWatch
{
    private static ConfigFile? file;
    private static ManualLogSource? log;
    private static DateTime seen;
    private static DateTime pending;
    private static float next;
    private static bool reading;
    private static readonly List<string> changed = new();

    internal static void Start(BasePlugin plugin)
    {
        // A second call does nothing, so only one listener and one pump are added.
        if (file != null) return;
        try
        {
            file = plugin.Config;
            log = plugin.Log;
            seen = Stamp();
            file.SettingChanged += (_, e) =>
            {
                // Only changes raised during a reload are collected; changes made in game at other
                // times are ignored.
                if (reading) changed.Add(e.ChangedSetting.Definition.Section + "/" + e.ChangedSetting.Definition.Key);
            };
            plugin.AddComponent<ConfigWatchPump>();
        }
        catch (Exception e) { plugin.Log.LogWarning("[CONFIG] live settings off: " + e.Message); }
    }

    private static DateTime Stamp()
    {
        try
        {
            if (file == null) return default;
            var t = File.GetLastWriteTimeUtc(file.ConfigFilePath);
            // A stamp before 1700, as a missing file gives, counts as no stamp.
            return t.Year >= 1700 ? t : default;
        }
        catch { return default; }
    }

    internal static void Tick()
    {
        if (file == null) return;
        // The first check is put off by 1 to about 2 seconds, the fraction taken from the file
        // path's hash.
        if (next == 0) next = Time.unscaledTime + 1f + (file.ConfigFilePath.GetHashCode() & 255) / 256f;
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        var t = Stamp();
        // No stamp, or the one already loaded, also drops any candidate.
        if (t == default || t == seen) { pending = default; return; }
        // A first sighting only becomes the candidate; the next check about a second later must
        // see the same stamp.
        if (t != pending) { pending = t; return; }
        pending = default;
        var keep = file.SaveOnConfigSet;
        reading = true;
        changed.Clear();
        try
        {
            file.SaveOnConfigSet = false;
            file.Reload();
            // Recorded only after a successful reload, so a failed read is tried again two checks
            // later.
            seen = t;
        }
        catch (Exception e) { log?.LogWarning("[CONFIG] could not read the settings: " + e.Message); }
        finally
        {
            reading = false;
            // The save setting is restored even when the reload throws.
            file.SaveOnConfigSet = keep;
        }
        if (changed.Count > 0) log?.LogInfo("[CONFIG] settings changed while playing: " + string.Join(", ", changed));
    }
}

public sealed class ConfigWatchPump : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor to create the component on the native side.
    /// </summary>
    public ConfigWatchPump(IntPtr ptr) : base(ptr) { }
    /// <summary>
    /// Errors are swallowed so a failing check cannot throw from Update every frame.
    /// </summary>
    void Update() { try { ConfigWatch.Tick(); } catch { } }
}

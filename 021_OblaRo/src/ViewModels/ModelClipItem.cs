using System;
using System.Collections.Generic;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// One row in the skeletal-clip dropdown: either the synthetic
/// <b>Static</b> entry (no playback, scrubbable pose) or one
/// <see cref="ModelAnimationClip"/>. Owner is the VM that fires
/// <c>ApplyClipSelectionAsync</c> via the panel's
/// <c>SelectedComboItem.Owner</c> dispatch.
/// </summary>
public sealed class ModelClipItem(
    object owner,
    int? animationIndex,
    string label,
    TimeSpan duration,
    bool isSelected,
    bool isPlayable)
{
    public object Owner { get; } = owner;

    /// <summary><c>null</c> = Static entry; otherwise the glTF animation index.</summary>
    public int? AnimationIndex { get; } = animationIndex;

    public string Label { get; } = label;
    public TimeSpan Duration { get; } = duration;
    public bool IsSelected { get; } = isSelected;

    /// <summary>
    /// Whether the clip has keyframes and the <c>Play</c> button will
    /// produce visible motion. <c>false</c> for Static and pose-only
    /// clips (channels with a single keyframe but no playback target).
    /// </summary>
    public bool IsPlayable { get; } = isPlayable;

    public static IReadOnlyList<ModelClipItem> Build(
        object owner,
        IReadOnlyList<ModelAnimationClip> clips,
        int? selectedIndex)
    {
        // With no clips there is no Static row either, so the dropdown is empty rather than
        // showing a lone still pose.
        if (clips.Count == 0)
        {
            return Array.Empty<ModelClipItem>();
        }

        // One extra slot for the Static row that always leads the list.
        var items = new List<ModelClipItem>(clips.Count + 1);
        bool anySelected = false;
        // A selectedIndex that matches no clip (or is null) leaves anySelected false, which moves
        // the selection to Static.
        foreach (var clip in clips)
        {
            if (clip.Index == selectedIndex) anySelected = true;
        }

        items.Add(new ModelClipItem(
            owner: owner,
            animationIndex: null,
            label: "Static",
            duration: TimeSpan.Zero,
            isSelected: !anySelected,
            isPlayable: false));

        // Clip rows follow in the order given; the unnamed fallback label is one-based, so index 0
        // shows as "Clip 1".
        foreach (var clip in clips)
        {
            string label = string.IsNullOrWhiteSpace(clip.Name)
                ? $"Clip {clip.Index + 1}"
                : clip.Name;
            // The "Play" button is disabled for pose-only clips, so even if
            // this entry is selected the on-canvas pose is frozen — make it
            // visually explicit on the row label so the user doesn't chase
            // paused animation that isn't paused.
            string labelWithDuration = clip.IsPlayable
                ? $"{label} ({FormatDuration(clip.Duration)})"
                : $"{label} (pose)";
            items.Add(new ModelClipItem(
                owner: owner,
                animationIndex: clip.Index,
                label: labelWithDuration,
                duration: clip.Duration,
                isSelected: anySelected && clip.Index == selectedIndex,
                isPlayable: clip.IsPlayable));
        }

        return items;
    }

    private static string FormatDuration(TimeSpan duration)
    {
        if (duration >= TimeSpan.FromMinutes(1))
        {
            // Minutes are the whole total, so 75.4 s shows as "1:15" and 3725 s as "62:05".
            return $"{(int)duration.TotalMinutes}:{duration.Seconds:00}";
        }
        // Under a minute, one optional decimal: 2.5 s shows as "2.5 s", 3.0 s as "3 s".
        return $"{duration.TotalSeconds:0.#} s";
    }
}

using System;
using OblaRo.Models;

namespace OblaRo.IO.Export;

/// <summary>
/// Describes an issue encountered while attempting to export a scene.
/// </summary>
/// <param name="Index">
/// The 1-based scene index.
/// </param>
/// <param name="Count">
/// The total number of scenes in the script.
/// </param>
/// <param name="Label">
/// The label associated with the scene, if available.
/// </param>
/// <param name="Reason">
/// A human-readable description of the issue.
/// </param>
public sealed record SceneExportIssue (
    int Index,
    int Count,
    string Label,
    string Reason)
{
    /// <summary>
    /// Returns a human-readable description of the issue, including the scene label when available.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> describing the issue.
    /// </returns>
    public override string ToString () {
        // A null or empty label drops the parentheses entirely, so the message never shows an
        // empty pair like "()".
        if (string.IsNullOrEmpty(this.Label)) {
            return $"scene {this.Index} of {this.Count} {this.Reason}";
        }
        // For example, Index 3, Count 12, Label "Intro" and Reason "has no timing" give "scene 3
        // of 12 (Intro) has no timing". The reason follows directly without punctuation, so it
        // should read as a predicate.
        return $"scene {this.Index} of {this.Count} ({this.Label}) {this.Reason}";
    }
}

/// <summary>
/// Provides timing metadata associated with a specific scene.
/// </summary>
/// <param name="Index">
/// The 1-based scene index.
/// </param>
/// <param name="Label">
/// The label associated with the scene, if available.
/// </param>
/// <param name="Tag">
/// The tag data associated with the scene.
/// </param>
/// <param name="OutputRange">
/// The <see cref="TimeRange"/> being output for the scene.
/// </param>
public sealed record SceneExportTiming (
    int Index,
    string Label,
    object Tag,
    TimeRange OutputRange);

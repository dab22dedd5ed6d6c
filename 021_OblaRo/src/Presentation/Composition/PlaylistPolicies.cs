namespace OblaRo.Presentation.Composition;

using OblaRo.Models;
using OblaRo.Settings;

/// <summary>
/// Decides how the selected Script is presented: how a scene begins playback
/// when it loads, and when playback at the end of the Script blanks the
/// presentation host. These are the presentation's behaviour rules — Composer
/// merely builds the scene that realises them.
/// </summary>
public static class PlaylistPolicies
{
	/// <summary>
	/// Whether a scene begins playback the moment it loads, without waiting for
	/// <c>PresentationHost.Open()</c>.
	/// </summary>
	/// <remarks>
	/// A designation follows <c>DesignationSettings.BeginPlaybackWhenPresenting</c>;
	/// <c>false</c> holds it until <c>Open()</c>.
	/// <para>
	/// Every other scene inherits the preference: media-driven content honours
	/// <c>AudiovisualSettings.BeginPlaybackWhenPresenting</c>, while motion-graphic content
	/// (timed rings) plays on its own.
	/// </para>
	/// </remarks>
	public static bool AutoPlaysOnLoad(
		ISceneRecord scene,
		bool isMediaDriven,
		DesignationSettings designations,
		AudiovisualSettings audiovisuals)
	{
		// A designation ignores isMediaDriven and follows only the designation preference.
		if (scene.Attachment is Designation)
		{
			return designations.BeginPlaybackWhenPresenting;
		}

		// Scenes not driven by media always play on load; media-driven ones follow the audiovisual
		// preference.
		return !isMediaDriven || audiovisuals.BeginPlaybackWhenPresenting;
	}

	/// <summary>Whether the viewer's Run scene plays the moment it loads.</summary>
	public static bool ViewerRunPlaysAsPresented(bool drivesPresentationHost) => drivesPresentationHost;

	/// <summary>
	/// Whether the presentation should blank once a Designation List finishes.
	/// </summary>
	public static bool BlanksWhenDesignationListCompletes(
		IScriptRecord script,
		bool isPresenting,
		DesignationSettings designations)
	{
		// Only designation scripts blank on completion, and only while presenting with the
		// preference set.
		return isPresenting
			&& script is DesignationScript
			&& designations.BlankScreenWhenPresentedDesignationCompletes;
	}
}

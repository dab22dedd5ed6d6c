using System;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Media;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Settings
{
	public class ModelViewerSettings : Settings<ModelViewerSettings>
	{
		/// <summary>
		/// Fixed bloom strength used by the viewer.
		/// </summary>
		public const float BloomStrength = 0.75f;

		#region Private data
		private Color _backgroundColor;
		private bool _isBackgroundVisible;
		private ModelEnvironment _environment;
		private string _customEnvironment;
		private ModelRenderQuality _renderQuality;
		private bool _customShadows;
		private bool _customReflections;
		private bool _customBloom;
		private bool _customFullResolution;
		private bool _customAntiAliasing;
		#endregion

		public override void SetDefaults()
		{
			IsBackgroundVisible = true;
			BackgroundColor = new Color("#333");
			Environment = ModelEnvironment.StudioSoft;
			// Null means no custom environment file is selected.
			CustomEnvironment = null;
			RenderQuality = ModelRenderQuality.Automatic;

			// Seed the per-effect toggles from the automatic defaults.
			var automatic = ResolveAutomatic();
			CustomShadows = automatic.Shadows;
			CustomReflections = automatic.Reflections;
			CustomBloom = automatic.Bloom;
			CustomFullResolution = automatic.FullResolutionInMotion;
			CustomAntiAliasing = automatic.AntiAliasingInMotion;
		}

		public override void CopyTo(ModelViewerSettings destination, bool deepCopy = false)
		{
			destination.BackgroundColor = this.BackgroundColor;
			destination.IsBackgroundVisible = this.IsBackgroundVisible;
			destination.Environment = this.Environment;
			destination.CustomEnvironment = this.CustomEnvironment;
			// Each assignment notifies on its own. A listener that re-resolves on every change can
			// briefly see the new preset with the old Custom toggles.
			destination.RenderQuality = this.RenderQuality;
			destination.CustomShadows = this.CustomShadows;
			destination.CustomReflections = this.CustomReflections;
			destination.CustomBloom = this.CustomBloom;
			destination.CustomFullResolution = this.CustomFullResolution;
			destination.CustomAntiAliasing = this.CustomAntiAliasing;
		}

		public Color BackgroundColor
		{
			get { return _backgroundColor; }
			set { Notifier.SetProperty(ref _backgroundColor, value); }
		}

		public bool IsBackgroundVisible
		{
			get { return _isBackgroundVisible; }
			set { Notifier.SetProperty(ref _isBackgroundVisible, value); }
		}

		/// <summary>
		/// Selected environment preset.
		/// </summary>
		public ModelEnvironment Environment
		{
			get { return _environment; }
			set { Notifier.SetProperty(ref _environment, value); }
		}

		/// <summary>
		/// Path to a user-selected environment file. Blank values are stored as null.
		/// </summary>
		public string CustomEnvironment
		{
			get { return _customEnvironment; }
			// Empty and whitespace-only paths are normalised to null, so "no file" has one
			// representation.
			set { Notifier.SetProperty(ref _customEnvironment, string.IsNullOrWhiteSpace(value) ? null : value); }
		}

		/// <summary>
		/// Chosen render-quality preset. Drives the effective <see cref="ModelPassFlags"/> via
		/// <see cref="ResolvePasses"/>.
		/// </summary>
		public ModelRenderQuality RenderQuality
		{
			get { return _renderQuality; }
			set { Notifier.SetProperty(ref _renderQuality, value); }
		}

		/// <summary>
		/// Per-effect flags applied when <see cref="RenderQuality"/> is
		/// <see cref="ModelRenderQuality.Custom"/>. Individually toggled by the user. Seeded
		/// from the automatic defaults in <see cref="SetDefaults"/>.
		/// </summary>
		public bool CustomShadows
		{
			get { return _customShadows; }
			set { Notifier.SetProperty(ref _customShadows, value); }
		}

		public bool CustomReflections
		{
			get { return _customReflections; }
			set { Notifier.SetProperty(ref _customReflections, value); }
		}

		public bool CustomBloom
		{
			get { return _customBloom; }
			set { Notifier.SetProperty(ref _customBloom, value); }
		}

		/// <summary>
		/// Native-resolution rendering while the camera/model is moving.
		/// </summary>
		public bool CustomFullResolution
		{
			get { return _customFullResolution; }
			set { Notifier.SetProperty(ref _customFullResolution, value); }
		}

		/// <summary>
		/// Anti-aliasing while the camera/model is moving.
		/// </summary>
		public bool CustomAntiAliasing
		{
			get { return _customAntiAliasing; }
			set { Notifier.SetProperty(ref _customAntiAliasing, value); }
		}

		/// <summary>
		/// The user's per-effect choice, exposed as a flag set. Used when
		/// <see cref="RenderQuality"/> is <see cref="ModelRenderQuality.Custom"/>.
		/// </summary>
		public ModelPassFlags CustomPasses
			=> new ModelPassFlags(CustomShadows, CustomReflections, CustomBloom, CustomFullResolution, CustomAntiAliasing);

		/// <summary>
		/// Reads the per-effect Custom flag for the given pass.
		/// </summary>
		public bool GetCustomPass(ModelRenderPass pass)
			=> pass switch
			{
				ModelRenderPass.Shadows                => CustomShadows,
				ModelRenderPass.Reflections            => CustomReflections,
				ModelRenderPass.Bloom                  => CustomBloom,
				ModelRenderPass.FullResolutionInMotion => CustomFullResolution,
				ModelRenderPass.AntiAliasingInMotion   => CustomAntiAliasing,
				_                                      => throw new ArgumentOutOfRangeException(nameof(pass), pass, null),
			};

		/// <summary>
		/// Writes the per-effect Custom flag for the given pass; see <see cref="GetCustomPass"/>.
		/// </summary>
		public void SetCustomPass(ModelRenderPass pass, bool enabled)
		{
			switch (pass)
			{
				case ModelRenderPass.Shadows:                CustomShadows         = enabled; break;
				case ModelRenderPass.Reflections:            CustomReflections     = enabled; break;
				case ModelRenderPass.Bloom:                  CustomBloom           = enabled; break;
				case ModelRenderPass.FullResolutionInMotion: CustomFullResolution  = enabled; break;
				case ModelRenderPass.AntiAliasingInMotion:   CustomAntiAliasing    = enabled; break;
				// Same five passes as GetCustomPass; anything else throws and leaves every toggle
				// untouched.
				default:                                     throw new ArgumentOutOfRangeException(nameof(pass), pass, null);
			}
		}

		/// <summary>
		/// Resolves the effective <see cref="ModelPassFlags"/> for the selected
		/// <see cref="RenderQuality"/>. <see cref="ModelRenderQuality.Automatic"/> defers to
		/// <see cref="ResolveAutomatic"/>. This is the single place the quality-to-passes mapping
		/// lives, so a controller only needs to watch <see cref="RenderQuality"/> and re-resolve.
		/// </summary>
		public ModelPassFlags ResolvePasses()
			=> RenderQuality switch
			{
				ModelRenderQuality.Quality    => ModelPassFlags.All,
				ModelRenderQuality.Performance => ModelPassFlags.None,
				ModelRenderQuality.Custom     => CustomPasses,
				_                             => ResolveAutomatic()
			};

		/// <summary>
		/// The <see cref="ModelPassFlags"/> that <see cref="ModelRenderQuality.Automatic"/>
		/// resolves to. Single source of truth for the automatic defaults; consulted when resolving
		/// the passes and to seed the per-effect Custom toggles.
		/// </summary>
		public static ModelPassFlags ResolveAutomatic()
		{
			// Automatic is Default with bloom forced off, whatever Default's bloom value is.
			var passes = ModelPassFlags.Default;
			passes.Bloom = false;   // bloom is opt-in
			return passes;
		}

		/// <summary>
		/// True for any property that feeds the resolved passes — the preset and the five
		/// per-effect Custom toggles — and for a null name, which stands for all properties.
		/// </summary>
		public static bool IsRenderQualityProperty(string? propertyName)
			=> propertyName is null
				or nameof(RenderQuality)
				or nameof(CustomShadows)
				or nameof(CustomReflections)
				or nameof(CustomBloom)
				or nameof(CustomFullResolution)
				or nameof(CustomAntiAliasing);
	}
}

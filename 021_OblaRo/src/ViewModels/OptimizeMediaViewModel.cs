/*
 * Configures a media optimization dialog for video, audio or PDF, judged by the concrete type of
 * OptimizerParameters. Each time the view appears it resets scaling and the selected resolution
 * and picks the title and help topic from the parameter type. When the user confirms, the selected
 * resolution is written into audiovisual parameters only if scaling was chosen. IsOriginalSize and
 * IsScaled are two views of one flag for radio-style binding.
 */
using System.ComponentModel;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Media;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IOptimizeMediaViewModel))]
public class OptimizeMediaViewModel : DialogViewModelBase, IOptimizeMediaViewModel
{
    public OptimizeMediaViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {
        DisplayName = "Optimize Media";
        // The four resolution options hold line counts as values; their order matters because
        // OnViewAppearing picks by index.
        Resolutions.SetItems([
            Option.Create("1080p", 1080, false),
            Option.Create("720p", 720, false),
            Option.Create("480p", 480, false),
            Option.Create("360p", 360, false),
        ]);
    }

    public Options<int> Resolutions { get; } = new Options<int>();

    public ShowHelpTopicCommandParameter HelpTopicParameter { get; } = new ShowHelpTopicCommandParameter
    {
        Topic = HelpTopic.OptimizePdfs,
    };

    protected override void OnViewAppearing()
    {
        // Settings are reset on each appearance, so choices from an earlier opening do not carry
        // over; index 1 selects 720p.
        IsScaled = false;
        SelectedResolution = Resolutions[1];

        if (IsVideo)
        {
            HelpTopicParameter.Topic = HelpTopic.OptimizeVideo;
            DisplayName = "Optimize Video";
        }
        else if (IsAudio)
        {
            // Audio shares the video help topic, with its own title.
            HelpTopicParameter.Topic = HelpTopic.OptimizeVideo;
            DisplayName = "Optimize Audio";
        }
        else if (IsPdf)
        {
            HelpTopicParameter.Topic = HelpTopic.OptimizePdfs;
            DisplayName = "Optimize PDF";
        }
        else
        {
            HelpTopicParameter.Topic = HelpTopic.None;
            DisplayName = "Optimize Media";
        }

        base.OnViewAppearing();
    }

    protected override Task OnYesResult()
    {
        if (OptimizerParameters is AudiovisualOptimizerParameters avParams)
        {
            // With scaling on and 480p selected, VideoMaxLines becomes 480; with original size it
            // becomes null. PDF parameters are left unchanged.
            avParams.VideoMaxLines = IsScaled
                ? SelectedResolution?.Value
                : null;
        }

        return base.OnYesResult();
    }

    public IMediaOptimizerParameters? OptimizerParameters { get; set; }

    /// <summary>
    /// Comes from the global feature flag rather than from the parameters.
    /// </summary>
    public bool IsReencodeForced => Globals.HasFeature_Obsidian;

    public bool IsAudiovisual => OptimizerParameters is AudiovisualOptimizerParameters;

    public bool IsVideo => OptimizerParameters is AudiovisualOptimizerParameters av && av.IsAudioOnly == false;

    public bool IsAudio => OptimizerParameters is AudiovisualOptimizerParameters av && av.IsAudioOnly == true;

    public bool IsPdf => OptimizerParameters is PdfOptimizerParameters;

    #region SelectedResolution

    Option<int>? _selectedResolution;

    public Option<int>? SelectedResolution
    {
        get => _selectedResolution;
        set
        {
            if (Notifier.SetProperty(ref _selectedResolution, value) == false)
                return;

            // Raised again after SetProperty for bindings on this property.
            OnPropertyChanged(nameof(SelectedResolution));
        }
    }

    #endregion

    #region IsOriginalSize

    /// <summary>
    /// Stores nothing of its own; it is the inverse of IsScaled.
    /// </summary>
    public bool IsOriginalSize
    {
        get => !IsScaled;
        set => IsScaled = !value;
    }

    #endregion

    #region IsScaled

    bool _isScaled;

    public bool IsScaled
    {
        get => _isScaled;
        set
        {
            if (Notifier.SetProperty(ref _isScaled, value))
            {
                // required for view binding
                OnPropertyChanged(nameof(IsScaled));
            }

            // Raised even when IsScaled did not change, so the mirrored binding always refreshes.
            OnPropertyChanged(nameof(IsOriginalSize));
        }
    }

    #endregion

}

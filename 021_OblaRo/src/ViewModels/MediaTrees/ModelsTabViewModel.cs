using System.Collections.Immutable;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// A view model for the models tab view. This uses a <see cref="IMediaTreeContext{TItem}"/>
/// that will hydrate data using <see cref="MediaType.Model3d"/> <see cref="Model"/> records.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IModelsTabViewModel))]
public sealed class ModelsTabViewModel : MediaTabViewModelBase<OblaRo.Models.Model>, OblaRo.ViewModels.MediaTrees.IModelsTabViewModel
{
    /// <summary>
    /// Initializes a new instance of the ModelsTabViewModel class.
    /// </summary>
    /// <param name="context">
    /// The context which provides data for this view model.
    /// </param>
    public ModelsTabViewModel(IMediaTreeContext<Model> context)
        : base(context)
    {
        LocalFilters.AddRange([
            Option.Create("3D Models", new RecordSearchFilter(MediaType.Model3d))
        ]);
    }

    /// <see cref="IMediaTabViewModel.OnAdd"/>
    protected override Task OnAdd()
    {
        // If the case cannot be held, adding does nothing and returns an already completed task.
        if (!ViewModelContext.Case.TryHold(out var context))
            return Task.CompletedTask;

        // The hold covers only reading the path, creating the folder and starting the browser. It
        // is released when this method returns, not when the returned task completes.
        using (context)
        {
            var folderPath = context.CasePaths.ModelsFolder;
            // The folder is created first so the browser always opens on a path that exists.
            ViewModelContext.FileManager.EnsureFolder(folderPath);
            return Commands.ShowFileBrowser.Execute(folderPath);
        }
    }
}

using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using OblaRo.Devices;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace OblaRo.ViewModels;

/// <summary>
/// Contract for the dialog that adds a clip record under TargetRecord.
/// </summary>
public interface IAddMediaRecordViewModel : IDialogViewModel
{
    Task AddCurrent();

    IParentRecord TargetRecord { get; set; }
    /// <summary>
    /// Position among TargetRecord's children at which the new record is inserted.
    /// </summary>
    int TargetChildIndex { get; set; }

    AddMediaBy SourceType { get; set; }

    /// <summary>
    /// Hides the base EditRecord with a clip-typed record.
    /// </summary>
    new IClipRecord EditRecord { get; set; }
}

/// <summary>
/// The dialog that adds a clip, designation or media record under <see cref="TargetRecord"/>, or saves the one it
/// edits; accepting it runs <see cref="AddCurrent"/>.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IAddMediaRecordViewModel))]
public class AddMediaRecordViewModel : CaseScopedDialogViewModel, IAddMediaRecordViewModel
{
    private IParentRecord _targetRecord;
    private int _targetChildIndex;
    private AddMediaBy _sourceType;
    private IClipRecord _editRecord;

    public AddMediaRecordViewModel(ICaseContext caseContext, IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        DisplayName = "Add Record";
    }

    /// <summary>
    /// A new record is inserted at <see cref="TargetChildIndex"/> of <see cref="TargetRecord"/> if it may be its child;
    /// one that is already saved is saved again.
    /// </summary>
    public async Task AddCurrent()
    {
        if (EditRecord is not { } record)
            return;
        using var repo = await CaseContext.Repository.OpenReadWrite();
        if (!record.IsPhantom)
            await repo.Update([record]);
        else if (TargetRecord.CanHaveChild(record))
            await repo.InsertChildren(TargetRecord, TargetChildIndex, record.AsReadOnlyArrayOf<IChildRecord>());
        await repo.CommitChanges();
    }

    protected override async Task OnYesResult()
    {
        await base.OnYesResult();
        await AddCurrent();
    }

    public IParentRecord TargetRecord { get => _targetRecord; set => Notifier.SetProperty(ref _targetRecord, value); }

    public int TargetChildIndex { get => _targetChildIndex; set => Notifier.SetProperty(ref _targetChildIndex, value); }

    public AddMediaBy SourceType { get => _sourceType; set => Notifier.SetProperty(ref _sourceType, value); }

    public IClipRecord EditRecord
    {
        get => _editRecord;
        set
        {
            if (Notifier.SetProperty(ref _editRecord, value))
                DisplayName = value is { IsPhantom: false } ? "Edit Record" : "Add Record";
        }
    }
}

public enum AddMediaBy
{
    Clip,
    Designation,
    MediaId
}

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

public enum AddMediaBy
{
    Clip,
    Designation,
    MediaId
}

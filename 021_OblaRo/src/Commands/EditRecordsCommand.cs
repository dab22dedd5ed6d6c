/*
 * Renames or edits case records through a dialog, then saves them and refreshes any script canvas
 * showing an edited scene. A single record opens the single-record editor; several records open a
 * batch editor bound to one data field, chosen by the parameter's Field or Name by default.
 * CanExecuteOverride and ExecuteOverride use the same split by count. CanEdit and CanBulkEdit
 * decide which record kinds and fields may be edited.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands;

/// <summary>
/// Carries the dialog title, prompt and target field for the edit.
/// </summary>
public class EditRecordsCommandParameter : RecordCommandParameter, IEditRecordsCommandParameter
{
    public string? Title { get; set; }
    public string? Prompt { get; set; }
    public EditRecordCommandField Field { get; set; }
}

[ServiceRegistration<IEditRecordsCommand>]
public class EditRecordsCommand : RecordCommandBase<IEditRecordsCommandParameter>, IEditRecordsCommand
{
    private readonly Func<ICaseContext, IEditRecordViewModel> _editSingleFactory;
    private readonly Func<ICaseContext, IBatchEditViewModel> _editMultipleFactory;
    private readonly IRecordEditSaver _recordEditSaver;

    public override string? DisplayName => "Rename";

    public EditRecordsCommand(Func<ICaseContext, IBatchEditViewModel> editMultipleFactory,
        Func<ICaseContext, IEditRecordViewModel> editSingleFactory, IRecordEditSaver recordEditSaver,
        ICommandContext commandContext) : base(commandContext)
    {
        _recordEditSaver = recordEditSaver;
        _editSingleFactory = editSingleFactory;
        _editMultipleFactory = editMultipleFactory;
    }

    protected override bool CanExecuteOverride(IEditRecordsCommandParameter? parameter, ICaseContext caseContext)
    {
        var selection = GetRecords<ICaseRecord>(parameter);
        if (selection.Count == 0)
        {
            return false;
        }

        if (selection.Count == 1)
        {
            return CanEdit(selection[0]);
        }

        // A null parameter falls back to the Name field.
        var fieldName = parameter?.Field.ToString() ?? nameof(EditRecordCommandField.Name);
        // The field is looked up on the first record only and used to judge the whole selection.
        return CanBulkEdit(selection, selection[0].DataFields.Find(fieldName));
    }

    protected override async Task<CommandResult> ExecuteOverride(IEditRecordsCommandParameter? parameter,
        ICaseContext caseContext, IExecutionStatus status)
    {
        var records = GetRecords<ICaseRecord>(parameter);
        if (records.Count == 0)
        {
            return CommandResult.Cancelled;
        }

        if (records.Count == 1)
        {
            var record = records[0];
            // Timeline scenes are edited as they are; any other record is replaced by its
            // attachment, or itself, before editing.
            if (record is not TimelineScene)
            {
                records = records.Select(r => r.GetAttachmentOrSelf(true)).ToReadOnly();
                record = records[0];
            }

            var saveEdit = await EditRecord(record, parameter?.Prompt, parameter?.Title, caseContext);
            if (!saveEdit)
            {
                return CommandResult.Cancelled;
            }
        }
        else
        {
            // The multi-record path fetches the records again with the extra argument before
            // finding the field.
            records = GetRecords<ICaseRecord>(parameter, true);
            var fieldName = parameter?.Field.ToString() ?? nameof(EditRecordCommandField.Name);
            var field = records[0].DataFields.Find(fieldName);
            // A field that isn't a string value provider cancels the command without opening a
            // dialog.
            var saveEdits = field is IValueProvider<string> valueProvider &&
                            await EditRecords(records, valueProvider, caseContext);
            if (!saveEdits)
            {
                return CommandResult.Cancelled;
            }
        }
        // The success message appears only when the saver reports at least one edited record.
        var editedRecords = await _recordEditSaver.SaveEdited(records, caseContext);

        if (editedRecords.Count > 0)
        {
            var desc = records.Count == 1 ?
                records[0].GetLabel() :
                "item".ToQuantity(records.Count);
            CommandContext.Messenger.Notify($"Updated {desc}");
        }

        // An edited timeline scene is redrawn wherever it is the current scene, so the new name or
        // details appear.
        if (records.Count == 1 && records[0] is TimelineScene ts)
        {
            var viewer = CommandContext.NavigationService.Presentation.Viewer;
            {
                if (viewer.ActiveCanvas is IScriptCanvas scriptCanvas &&
                    (scriptCanvas.CurrentScene?.Record.IsEquivalent(ts) ?? false))
                {
                    scriptCanvas.InvalidateScenes();
                    await viewer.Content.ShowMedia(ts);
                }
            }

            {
                var display = CommandContext.NavigationService.Presentation.PresentationContent;
                // The presentation display is skipped when it shares the viewer's canvas, which
                // was already invalidated above.
                if (display.ActiveCanvas is IScriptCanvas scriptCanvas && scriptCanvas != viewer.ActiveCanvas &&
                    (scriptCanvas.CurrentScene?.Record.IsEquivalent(ts) ?? false))
                {
                    scriptCanvas.InvalidateScenes();
                    await display.ShowMedia(ts);
                }
            }
        }

        return CommandResult.Completed;
    }

    private async Task<bool> EditRecord(ICaseRecord record, string? prompt, string? title, ICaseContext caseContext)
    {
        var editRecord = _editSingleFactory(caseContext);
        editRecord.Record = record;
        editRecord.Prompt = prompt;
        if (!string.IsNullOrWhiteSpace(title))
        {
            editRecord.DisplayName = title;
        }

        var result = await editRecord.ShowDialog();
        if (result != DialogResult.Yes)
        {
            return false;
        }

        return true;
    }


    private async Task<bool> EditRecords(IReadOnlyArray<ICaseRecord> records,
        IValueProvider<string> field, ICaseContext caseContext)
    {
        var editRecord = _editMultipleFactory(caseContext);
        editRecord.Items = records;
        editRecord.Field = field;
        var result = await editRecord.ShowDialog();
        if (result != DialogResult.Yes)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Decides whether one record may be edited; bulk editing also applies it to every selected
    /// record.
    /// </summary>
    private static bool CanEdit(ICaseRecord? record)
    {
        if (record is null)
        {
            return false;
        }

        switch (record)
        {
            // Checked before the scene and link case, so timeline scenes stay editable.
            case TimelineScene:
                // could be non script/media scene, but might
                // have a linked record thumbnail and something to potentially edit
                // still, like name, description, tags, etc
                return true;
            case ISceneRecord or Link:
            // Native notebooks are refused even if they are also media, since this case comes
            // first.
            case Notebook { IsNative: true }:
                return false;
            case Notebook { IsMedia: true } nb:
                return CanEdit(nb.Attachment); // delegate to attachment
            default:
                return true;
        }
    }

    /// <summary>
    /// Allows a batch edit only for the ID, Name or BatesNumber fields, each with its own
    /// record-type rule; any other field returns false.
    /// </summary>
    private static bool CanBulkEdit(IReadOnlyArray<ICaseRecord> records, DataField? field)
    {
        if (records.Count == 0 || field is null)
        {
            return false;
        }

        // Cannot bulk edit scene objects or linked records
        if (records.Any(r => !CanEdit(r)))
        {
            return false;
        }

        // Disallow bulk rename of deposition items,
        // since we do not know which of the selected options the user actually wants
        var selectionContainsDepositionItems = records.Any(r => r.GetAttachmentOrSelf() is Deposition);
        if (selectionContainsDepositionItems)
        {
            return false;
        }

        if (field.Name.Equals("ID", StringComparison.OrdinalIgnoreCase))
        {
            // A collection already typed as IL1Media skips the per-record check.
            if (records is IReadOnlyArray<IL1Media>)
            {
                return true;
            }
            return records.All(r => r is IL1Media);
        }
        if (field.Name.Equals("Name", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var r in records)
            {
                if (r is ISceneRecord or Link)
                {
                    return false;
                }
                // A notebook with an attachment blocks a bulk rename.
                if (r is Notebook nb && nb.Attachment != null)
                {
                    return false;
                }
            }
            return true;
        }
        if (field.Name.Equals("BatesNumber", StringComparison.OrdinalIgnoreCase))
        {
            if (records is IReadOnlyArray<IL2Media>)
            {
                return true;
            }
            return records.All(r => r is IL2Media);
        }
        return false;
    }
}

/*
 * Holds observable deposition attributes and registers them for serialization on top of the
 * inherited media attribute fields. Each property setter stores its value through
 * Notifier.SetProperty, and the SyncInfo setter also raises SyncInfoChanged and a property-changed
 * notification, but only when the value changes.
 */
using System;
using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// An observable class containing attributes for an deposition record.
/// </summary>
public class DepositionAttributes : MediaAttributes<DepositionAttributes>
{
    private bool _isNonDepoTranscript;
    private string? _proSyncActivationToken;
    private string? _proSyncActivationIntentId;
    private string? _proSyncActivationIntentCheckoutUrl;
    private string? _proSyncActivationReferenceCode;
    private string? _proSyncPauseState;

    /// <summary>
    /// Calls the base implementation first so the inherited fields are registered, then adds each
    /// property here as a name paired with a getter and a setter.
    /// </summary>
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        // IsNonDepoTranscript is registered under the name "IsTrialTranscript", not its own name,
        // so renaming the property leaves the serialized name unchanged, while editing that string
        // changes it.
        fields.ForType<DepositionAttributes>()
            .Add(nameof(ProSyncActivationToken),
                r => r.ProSyncActivationToken,
                (r, v) => r.ProSyncActivationToken = v)
            .Add(nameof(ProSyncActivationIntentId),
                r => r.ProSyncActivationIntentId,
                (r, v) => r.ProSyncActivationIntentId = v)
            .Add(nameof(ProSyncActivationIntentCheckoutUrl),
                r => r.ProSyncActivationIntentCheckoutUrl,
                (r, v) => r.ProSyncActivationIntentCheckoutUrl = v)
            .Add(nameof(ProSyncActivationReferenceCode),
                r => r.ProSyncActivationReferenceCode,
                (r, v) => r.ProSyncActivationReferenceCode = v)
            .Add(nameof(ProSyncPauseState),
                r => r.ProSyncPauseState,
                (r, v) => r.ProSyncPauseState = v)
            .Add(nameof(SyncInfo),
                r => r.SyncInfo,
                (r, v) => r.SyncInfo = v)
            .Add("IsTrialTranscript",
                r => r.IsNonDepoTranscript,
                (r, v) => r.IsNonDepoTranscript = v);
    }

    public bool IsNonDepoTranscript {
        get => _isNonDepoTranscript;
        set => Notifier.SetProperty(ref _isNonDepoTranscript, value);
    }

    public string? ProSyncActivationReferenceCode
    {
        get => _proSyncActivationReferenceCode;
        set => Notifier.SetProperty(ref _proSyncActivationReferenceCode, value);
    }

    public string? ProSyncActivationToken
    {
        get => _proSyncActivationToken;
        set => Notifier.SetProperty(ref _proSyncActivationToken, value);
    }

    public string? ProSyncActivationIntentId
    {
        get => _proSyncActivationIntentId;
        set => Notifier.SetProperty(ref _proSyncActivationIntentId, value);
    }

    public string? ProSyncActivationIntentCheckoutUrl
    {
        get => _proSyncActivationIntentCheckoutUrl;
        set => Notifier.SetProperty(ref _proSyncActivationIntentCheckoutUrl, value);
    }

    public string? ProSyncPauseState
    {
        get => _proSyncPauseState;
        set => Notifier.SetProperty(ref _proSyncPauseState, value);
    }

    private TranscriptSyncInfo? _syncInfo;

    public TranscriptSyncInfo? SyncInfo
    {
        get => _syncInfo;
        set
        {
            // When SetProperty reports no change, the setter returns here, so neither
            // SyncInfoChanged nor the property-changed notification is raised for an identical
            // value.
            if (!Notifier.SetProperty(ref _syncInfo, value, out _))
                return;

            // SyncInfoChanged handlers run before property-changed listeners are told about the
            // new SyncInfo.
            SyncInfoChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(SyncInfo));
        }
    }

    public event EventHandler? SyncInfoChanged;
}

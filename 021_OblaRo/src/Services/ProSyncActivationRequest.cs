using System;
using OblaRo.Models;

namespace OblaRo.Services;

/// <summary>
/// What the relay needs to activate and bill one Pro Sync run: which deposition the
/// work is for and how long the machine ran.
/// </summary>
public sealed record ProSyncActivationRequest(Deposition Deposition, TimeSpan Duration);

/*
 * A singleton service that tracks the work currently running and the finished work worth keeping,
 * and publishes counts for both. AddActiveWork, RemoveActiveWork and DismissInactiveWork change
 * the lists under SyncLock. They then copy the list sizes into ActiveWorkCount and
 * InactiveWorkCount, whose setters raise property and count events only on change. Finished work
 * with errors or results stays in InactiveWork until DismissInactiveWork removes it.
 */
using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Services;

namespace OblaRo.Threading;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IWorkList))]
public class WorkList
: 
	ServiceBase,
	IWorkList
{
	private Int32 _activeWorkCount;
	private Int32 _inactiveWorkCount;

	public event EventHandler?  WorkCountChanged;
	public event EventHandler?  ActiveWorkCountChanged;
	public event EventHandler?  InactiveWorkCountChanged;

	protected IndexedList<IWork> ActiveWork { get; } = new();
	protected IndexedList<IWork> InactiveWork { get; } = new();

	public WorkList(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
	{
	}

	/// <summary>
	/// Uses GetWork's defaults (active only), so retained inactive work is not cancelled.
	/// </summary>
	public void CancelActiveWork()
	{
		var list = this.GetWork();
		foreach (var item in list)
		{
			item.TryCancel();
		}
	}

	public void DismissInactiveWork(IWork work)
	{
		using (TimedLocker.Lock(this.SyncLock, false, nameof(DismissInactiveWork)))
		{
			this.InactiveWork.Remove(work);
			this.InactiveWorkCount = this.InactiveWork.Count;
			this.Notifier.RaiseEvent(this.WorkCountChanged);
		}
	}

	/// <summary>
	/// Both flags false returns the shared empty array, and both true combines the two views. For
	/// example, GetWork(false, true) gives only retained finished work.
	/// </summary>
	public IReadOnlyArray<IWork> GetWork(Boolean includeActive = true, Boolean includeInactive = false)
	{
		if (includeActive || includeInactive)
		{
			if (includeInactive && includeActive)
			{
				return ReadOnlyArray.Create(ActiveWork.ReadOnly, InactiveWork.ReadOnly);
			}

			if (includeActive)
			{
				return ActiveWork.ReadOnly;
			}

			if (includeInactive)
			{
				return InactiveWork.ReadOnly;
			}
		}
		return ReadOnlyArray<IWork>.Empty;
	}
	
	public void AddActiveWork(IWork work)
	{
		using (TimedLocker.Lock(this.SyncLock, false, nameof(this.AddActiveWork)))
		{
			this.ActiveWork.Add(work);
			this.ActiveWorkCount = this.ActiveWork.Count;
			this.Notifier.RaiseEvent(this.WorkCountChanged);
		}
	}
	
	public void RemoveActiveWork(IWork work)
	{
		using (TimedLocker.Lock(this.SyncLock, false, nameof(RemoveActiveWork)))
		{
			this.ActiveWork.Remove(work);

			// Work without errors or results is dropped entirely. A HasResults hint keeps it even
			// when no results were produced.
			if (work.HasErrors || work.HasResults || work.ExecutionHint.HasFlag(ExecutionHint.HasResults))
			{
				this.InactiveWork.Add(work);
			}

			this.ActiveWorkCount   = this.ActiveWork.Count;
			this.InactiveWorkCount = this.InactiveWork.Count;
			this.Notifier.RaiseEvent(this.WorkCountChanged);
		}
	}
	
	/// <summary>
	/// HasActiveWork and HasMultipleActiveWork derive from this value, so their change
	/// notifications are raised here along with it.
	/// </summary>
	public Int32 ActiveWorkCount
	{
		get => this._activeWorkCount;
		private set
		{
			if (this.Notifier.SetProperty(ref this._activeWorkCount, value))
			{
				this.OnPropertyChanged(nameof(this.HasActiveWork));
				this.OnPropertyChanged(nameof(this.HasMultipleActiveWork));
				this.Notifier.RaiseEvent(this.ActiveWorkCountChanged);
				this.OnPropertyChanged();
			}
		}
	}

	public Int32 InactiveWorkCount
	{
		get => this._inactiveWorkCount;
		private set
		{
			if (this.Notifier.SetProperty(ref this._inactiveWorkCount, value))
			{
				this.OnPropertyChanged(nameof(this.HasInactiveWork));
				this.Notifier.RaiseEvent(this.InactiveWorkCountChanged);
				this.OnPropertyChanged();
			}
		}
	}
	
	public Boolean HasMultipleActiveWork => this.ActiveWorkCount > 1;
	public Boolean HasActiveWork => this.ActiveWorkCount > 0;
	public Boolean HasInactiveWork => this.InactiveWorkCount > 0;
}

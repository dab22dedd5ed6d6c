namespace OblaRo
{
	/// <summary>
	/// Provides event args for object manipulation request events.
	/// </summary>
	/// <typeparam name="TItem"></typeparam>
	public class BringIntoViewRequestEventArgs<TItem>
		: BringIntoViewRequestEventArgs
		where TItem : class
	{
		/// <summary>
		/// Creates an instance.
		/// </summary>
		/// <param name="item"></param>
		/// <param name="bringToTop"></param>
		public BringIntoViewRequestEventArgs(TItem item, bool bringToTop = false)
			: base(item, bringToTop)
		{
		}

		/// <summary>
		/// Gets the item.
		/// </summary>
		public new TItem Item => (TItem)base.Item!;
	}

	/// <summary>
	/// Provides event args for object manipulation request events.
	/// </summary>
	public class BringIntoViewRequestEventArgs : ItemEventArgs
	{
		/// <summary>
		/// Creates an instance.
		/// </summary>
		/// <param name="item"></param>
		/// <param name="bringToTop"></param>
		public BringIntoViewRequestEventArgs(object item, bool bringToTop = false)
			: base(item)
		{
			// BringToTop is fixed at construction; only IsHandled can change later, so handlers
			// can flag the request as dealt with. The generic Item casts the stored object, which
			// the typed constructor requires to be a TItem.
			BringToTop = bringToTop;
		}

		/// <summary>
		/// Gets whether the item in view has been handled.
		/// </summary>
		public bool IsHandled { get; set; }

		/// <summary>
		/// Gets whether the element being brought into view should be brought to the top (ie. topmost).
		/// </summary>
		public bool BringToTop { get; }
	}
}

#region using

using System.Windows;

#endregion

namespace OblaRo.Data
{
	/// <summary>
	/// </summary>
	public class WpfDataContextProxy : Freezable
	{
		/// <summary>
		/// </summary>
		public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register("DataContext", typeof(object), typeof(WpfDataContextProxy), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		/// <summary>
		/// </summary>
		public object DataContext
		{
			get => GetValue(DataContextProperty);
			set => SetValue(DataContextProperty, value);
		}

		#region Freezable Overrides

		/// <summary>
		///     Creates a new changeable copy of the source object.
		/// </summary>
		/// <returns></returns>
		protected override Freezable CreateInstanceCore()
		{
			// Freezable needs each subclass to create a new instance of its own type here; WPF
			// calls it when cloning, and the clone then copies the DataContext value.
			return new WpfDataContextProxy();
		}

		#endregion
	}
}

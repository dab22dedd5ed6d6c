/*
 * Describes one selectable search source, where a null group name marks the all-sources entry; a
 * selection request goes through a callback the creator supplies, and only SetSelected stores the
 * state.
 */
namespace OblaRo.ViewModels {
	public class UnifiedSearchSourceViewModel : Notifying {
		private readonly Action<UnifiedSearchSourceViewModel, bool>	_requestSelection;
		
		private bool	_isSelected;
		
		
		public UnifiedSearchSourceViewModel( string name, string? groupName, Action<UnifiedSearchSourceViewModel, bool> requestSelection ) {
			Name				= name;
			GroupName			= groupName;
			_requestSelection	= requestSelection;
		}


		public string	Name		{ get; }
		public string?	GroupName	{ get; }
		public bool		IsAll		=> GroupName == null;

		public bool IsSelected {
			get => _isSelected;
			set {
				// The setter never stores the value; the callback may call SetSelected, and the
				// notification after it makes bound views re-read the stored state even when the
				// request left it unchanged.
				_requestSelection( this, value );
				OnPropertyChanged( nameof( IsSelected ) );
			}
		}

		/// <summary>
		/// Stores the state and notifies only on an actual change, so repeated calls with the same
		/// value raise nothing.
		/// </summary>
		internal void SetSelected( bool value ) {
			if( _isSelected != value ) {
				_isSelected = value;
				OnPropertyChanged( nameof( IsSelected ) );
			}
		}
	}
}

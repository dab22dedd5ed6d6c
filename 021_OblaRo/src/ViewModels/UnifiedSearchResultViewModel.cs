namespace OblaRo.ViewModels {
	public class UnifiedSearchResultViewModel {
		private readonly Func<Task>	_execute;


		public UnifiedSearchResultViewModel( string title, string subtitle, string groupName, Func<Task> execute ) {
			Title		= title;
			Subtitle	= subtitle;
			GroupName	= groupName;
			_execute	= execute;
		}


		public string	Title		{ get; }
		public string	Subtitle	{ get; }
		public string	GroupName	{ get; }

		
		/// <summary>
		/// Runs the action given at construction on every call and returns its task without
		/// awaiting it; a null action throws here rather than in the constructor.
		/// </summary>
		public Task	Execute() => _execute();
	}
}

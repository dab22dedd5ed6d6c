using Humanizer;
using OblaRo.ViewModels;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
	/// <summary>
	/// Parameterizes an <see cref="IRotatePagesCommand"/>.
	/// </summary>
	/// <seealso cref="OblaRo.Commands.RecordCommandParameter" />
	/// <seealso cref="OblaRo.Commands.IRotatePagesCommandParameter" />
	public class RotatePagesCommandParameter : RecordCommandParameter, IRotatePagesCommandParameter
	{
		/// <summary>
		/// Gets or sets the degrees clockwise.
		/// </summary>
		/// <value>
		/// The degrees clockwise.
		/// </value>
		public float? DegreesClockwise { get; set; }
	}

	/// <summary>
	/// Isolates the logic behind the <see cref="IRotatePagesCommand"/> type.
	/// </summary>
	/// <seealso cref="OblaRo.Commands.BatchMediaRotateCommandBase{OblaRo.Commands.IRotatePagesCommandParameter}" />
	/// <seealso cref="OblaRo.Commands.IRotatePagesCommand" />
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IRotatePagesCommand))]
	public class RotatePagesCommand : BatchMediaRotateCommandBase<IRotatePagesCommandParameter>, IRotatePagesCommand
	{
		private readonly Func<INumericPromptDialogViewModel> _numericPromptModelFactory;
		/// <summary>
		/// Kept across runs of this singleton to prefill the prompt with the last angle entered. It
		/// starts at 0.
		/// </summary>
		private float _rotationAngle;

		/// <summary>
		/// Initializes a new instance of the <see cref="RotatePagesCommand"/> class.
		/// </summary>
		/// <param name="numericPromptModelFactory">The numeric prompt model factory.</param>
		/// <param name="mediaProvider">The media provider.</param>
		/// <param name="commandContext">The command context.</param>
		public RotatePagesCommand(Func<INumericPromptDialogViewModel> numericPromptModelFactory, IMediaProvider mediaProvider, ICommandContext commandContext) : base(mediaProvider, commandContext)
		{
			DisplayName = "Rotate Pages";
			_numericPromptModelFactory = numericPromptModelFactory;
		}

		/// <summary>
		/// Executes the logic encapsulated by the <see cref="Command" />. Implementers
		/// are not required to handle cancellation. If a service pauses or cancels execution,
		/// the provided <paramref name="status" /> instance will be <see langword="null" />.
		/// </summary>
		/// <param name="param">The parameter.</param>
		/// <param name="caseContext">The case context.</param>
		/// <param name="status">The status.</param>
		/// <returns>
		/// A task.
		/// </returns>
		protected override async Task<CommandResult> ExecuteOverride(IRotatePagesCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
		{
			var records = GetRecords(param, getAttachmentsIfPossible: true);

			var documents = records.OfType<Document>().ToList();
			var pages = records.OfType<Page>().ToList();

			// Example: documents of 3 and 4 pages plus 1 selected page give 8.
			var totalPages = documents.Select(d => d.ChildCount).DefaultIfEmpty(0).Sum() + pages.Count;

			// A null parameter or a null angle both lead to the prompt.
			var degreesClockwise = param?.DegreesClockwise;
			if (degreesClockwise == null)
			{
				var vm = _numericPromptModelFactory();
				vm.NumericValue = (decimal)_rotationAngle;
				// With ShowQuantityAs.None only the word is produced, for example "Page" for 1 and
				// "Pages" for 8.
				vm.DisplayName = "Rotate " + "Page".ToQuantity(totalPages, ShowQuantityAs.None);
				vm.Prompt = $"Please enter a rotation angle for the selected " + "page".ToQuantity(totalPages, ShowQuantityAs.None) + ":";
				vm.FieldCaptionAfter = "degrees clockwise";
				vm.YesOkCaption = "Rotate " + "Page".ToQuantity(totalPages, ShowQuantityAs.None);

				if (await vm.ShowDialog() != DialogResult.Yes)
					return CommandResult.Cancelled;

				_rotationAngle = (float)vm.NumericValue;
				degreesClockwise = _rotationAngle;
			}

			Guard.IsTrue(degreesClockwise.HasValue);

			// The already-expanded records are passed on with the resolved angle. Other values of
			// the incoming parameter are not carried over.
			param = new RotatePagesCommandParameter { DegreesClockwise = degreesClockwise, Records = records };
			return await base.ExecuteOverride(param, caseContext, status);
		}

		protected override Task<float> GetRotation(float currentDegreesClockwise, IL2MediaWithFile media, IRotatePagesCommandParameter param, IExecutionStatus status)
		{
			// An angle of 0 sets the rotation back to 0 rather than leaving it unchanged.
			if (param?.DegreesClockwise == 0f)
				return Task.FromResult(0f);

			// Other angles add to the current rotation with no wrap here, so 90 plus 270 gives
			// 360. A null parameter yields null, which becomes 0.
			var degreesClockwise = currentDegreesClockwise + param?.DegreesClockwise;
			return Task.FromResult(degreesClockwise.GetValueOrDefault());
		}
	}
}

/*
 * Turns a delegate, with an optional input and, for case-scoped tokens, a case context, into a
 * Work object bound to an execution token, and can also start that Work at once. Each Run overload
 * forwards its arguments unchanged to the CreateWork overload of the same shape and then calls Run
 * on the Work it gets back. Run is therefore only a shortcut for CreateWork followed by Run.
 * CreateWork wraps the delegate with WorkDelegate.Create and the input with WorkInput.Create, and
 * passes null where there is no input. Case-scoped overloads also pass the token's CaseContext to
 * WorkDelegate.Create, and give Work the token as an ExecutionToken.
 */
using System.Threading.Tasks;

using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Extensions {

	/// <summary>
	/// Each token type has eight overload shapes: with or without input, a synchronous or
	/// Task-returning delegate, and with or without a result. A new shape needs both a Run and a
	/// matching CreateWork with identical parameter order, because Run forwards its arguments by
	/// position.
	/// </summary>
	public static class ExecutionTokenExtensions {

		#region IExecutionToken Run Methods

		/// <summary>
		/// Every overload uses the same defaults: hint is default(ExecutionHint), millisecondDelay
		/// is 0 and parentStatus is null. CreateWork passes these to the Work constructor as given.
		/// </summary>
		public static Task Run(
			this ExecutionToken token,
			System.Action<IExecutionStatus> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			// The Work is built and started in one expression, so the caller never holds it. Call
			// CreateWork directly to keep the Work before starting it.
			return token
				.CreateWork( work, hint, millisecondDelay, parentStatus )
				.Run();
		}



		/// <summary>
		/// An async lambda with no return value has Task as its inferred return type. C# overload
		/// resolution therefore picks this overload over the Action one, so the lambda is not
		/// turned into async void.
		/// </summary>
		public static Task Run(
			this ExecutionToken token,
			System.Func<IExecutionStatus, Task> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( work, hint, millisecondDelay, parentStatus )
				.Run();
		}

		/// <summary>
		/// The explicit &lt;TResult&gt; pins CreateWork to its result-carrying overloads. The
		/// Work&lt;TResult&gt; it returns then yields the same Task&lt;TResult&gt; this method
		/// returns.
		/// </summary>
		public static Task<TResult> Run<TResult>(
			this ExecutionToken token,
			System.Func<IExecutionStatus, TResult> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork<TResult>( work, hint, millisecondDelay, parentStatus )
				.Run();
		}

		/// <summary>
		/// The delegate is asynchronous and produces TResult through its own Task. The Task
		/// returned here still carries TResult, not a nested Task.
		/// </summary>
		public static Task<TResult> Run<TResult>(
			this ExecutionToken token,
			System.Func<IExecutionStatus, Task<TResult>> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork<TResult>( work, hint, millisecondDelay, parentStatus )
				.Run();
		}


		/// <summary>
		/// The input is passed as its own argument rather than captured in the lambda. It is
		/// wrapped by WorkInput.Create during this call, before the work runs.
		/// </summary>
		public static Task Run<TInput>(
			this ExecutionToken token,
			TInput input,
			System.Action<TInput, IExecutionStatus> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( input, work, hint, millisecondDelay, parentStatus )
				.Run();
		}

		/// <summary>
		/// Input variant for an asynchronous delegate with no result. The input and status
		/// parameters come before the returned Task.
		/// </summary>
		public static Task Run<TInput>(
			this ExecutionToken token,
			TInput input,
			System.Func<TInput, IExecutionStatus, Task> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( input, work, hint, millisecondDelay, parentStatus )
				.Run();
		}

		/// <summary>
		/// Input variant whose synchronous delegate returns TResult. TInput and TResult are both
		/// inferred from the lambda and input.
		/// </summary>
		public static Task<TResult> Run<TInput, TResult>(
			this ExecutionToken token,
			TInput input,
			System.Func<TInput, IExecutionStatus, TResult> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( input, work, hint, millisecondDelay, parentStatus )
				.Run();
		}

		/// <summary>
		/// Input variant whose delegate returns Task&lt;TResult&gt;, so an async lambda that
		/// returns a value binds here.
		/// </summary>
		public static Task<TResult> Run<TInput, TResult>(
			this ExecutionToken token,
			TInput input,
			System.Func<TInput, IExecutionStatus, Task<TResult>> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( input, work, hint, millisecondDelay, parentStatus )
				.Run();
		}


		/// <summary>
		/// Case-scoped delegates also receive an ICaseContext. The caller does not supply it:
		/// CreateWork takes it from token.CaseContext.
		/// </summary>
		public static Task Run(
			this CaseScopedExecutionToken token,
			System.Action<ICaseContext, IExecutionStatus> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( work, hint, millisecondDelay, parentStatus )
				.Run();
		}



		/// <summary>
		/// Asynchronous case-scoped variant. The same rule applies: an async lambda picks this
		/// overload over the Action one.
		/// </summary>
		public static Task Run(
			this CaseScopedExecutionToken token,
			System.Func<ICaseContext, IExecutionStatus, Task> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( work, hint, millisecondDelay, parentStatus )
				.Run();
		}

		/// <summary>
		/// Case-scoped result variant. As with plain tokens, the explicit &lt;TResult&gt; selects
		/// the result-carrying CreateWork overloads.
		/// </summary>
		public static Task<TResult> Run<TResult>(
			this CaseScopedExecutionToken token,
			System.Func<ICaseContext, IExecutionStatus, TResult> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork<TResult>( work, hint, millisecondDelay, parentStatus )
				.Run();
		}

		public static Task<TResult> Run<TResult>(
			this CaseScopedExecutionToken token,
			System.Func<ICaseContext, IExecutionStatus, Task<TResult>> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork<TResult>( work, hint, millisecondDelay, parentStatus )
				.Run();
		}


		/// <summary>
		/// Case-scoped input variant. The delegate takes the input first, then the case context,
		/// then the status, and CreateWork passes these in that order.
		/// </summary>
		public static Task Run<TInput>(
			this CaseScopedExecutionToken token,
			TInput input,
			System.Action<TInput, ICaseContext, IExecutionStatus> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( input, work, hint, millisecondDelay, parentStatus )
				.Run();
		}

		public static Task Run<TInput>(
			this CaseScopedExecutionToken token,
			TInput input,
			System.Func<TInput, ICaseContext, IExecutionStatus, Task> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( input, work, hint, millisecondDelay, parentStatus )
				.Run();
		}

		public static Task<TResult> Run<TInput, TResult>(
			this CaseScopedExecutionToken token,
			TInput input,
			System.Func<TInput, ICaseContext, IExecutionStatus, TResult> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( input, work, hint, millisecondDelay, parentStatus )
				.Run();
		}

		/// <summary>
		/// Last shape: input, case context and an asynchronous delegate that produces TResult.
		/// </summary>
		public static Task<TResult> Run<TInput, TResult>(
			this CaseScopedExecutionToken token,
			TInput input,
			System.Func<TInput, ICaseContext, IExecutionStatus, Task<TResult>> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return token
				.CreateWork( input, work, hint, millisecondDelay, parentStatus )
				.Run();
		}


		#endregion


		#region CreateWork Methods

		/// <summary>
		/// The null second argument means no WorkInput is attached, which matches a delegate that
		/// has no input parameter.
		/// </summary>
		public static Work CreateWork(
			this ExecutionToken token,
			System.Action<IExecutionStatus> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			// The Work constructor takes its arguments in this order: token, input, delegate,
			// hint, delay, parent status. Every CreateWork overload in this class uses the same
			// order.
			return new Work(
				token,
				null,
				WorkDelegate.Create( work ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}



		public static Work CreateWork(
			this ExecutionToken token,
			System.Func<IExecutionStatus, Task> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work(
				token,
				null,
				WorkDelegate.Create( work ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}

		/// <summary>
		/// Here WorkDelegate.Create is given &lt;TResult&gt; explicitly, which ties the delegate
		/// wrapper's result type to the Work&lt;TResult&gt; being built.
		/// </summary>
		public static Work<TResult> CreateWork<TResult>(
			this ExecutionToken token,
			System.Func<IExecutionStatus, TResult> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work<TResult>(
				token,
				null,
				WorkDelegate.Create<TResult>( work ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}

		public static Work<TResult> CreateWork<TResult>(
			this ExecutionToken token,
			System.Func<IExecutionStatus, Task<TResult>> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work<TResult>(
				token,
				null,
				WorkDelegate.Create<TResult>( work ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}


		/// <summary>
		/// WorkInput.Create(input) is evaluated here, at creation time. The input value the Work
		/// holds is the one passed to this call.
		/// </summary>
		public static Work CreateWork<TInput>(
			this ExecutionToken token,
			TInput input,
			System.Action<TInput, IExecutionStatus> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work(
				token,
				WorkInput.Create( input ),
				WorkDelegate.Create( work ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}

		public static Work CreateWork<TInput>(
			this ExecutionToken token,
			TInput input,
			System.Func<TInput, IExecutionStatus, Task> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work(
				token,
				WorkInput.Create( input ),
				WorkDelegate.Create( work ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}

		/// <summary>
		/// Input-with-result overloads pass both type arguments, &lt;TInput, TResult&gt;, to
		/// WorkDelegate.Create explicitly. The no-result input overloads let the compiler infer
		/// them.
		/// </summary>
		public static Work<TResult> CreateWork<TInput, TResult>(
			this ExecutionToken token,
			TInput input,
			System.Func<TInput, IExecutionStatus, TResult> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work<TResult>(
				token,
				WorkInput.Create( input ),
				WorkDelegate.Create<TInput, TResult>( work ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}

		public static Work<TResult> CreateWork<TInput, TResult>(
			this ExecutionToken token,
			TInput input,
			System.Func<TInput, IExecutionStatus, Task<TResult>> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work<TResult>(
				token,
				WorkInput.Create( input ),
				WorkDelegate.Create<TInput, TResult>( work ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}


		/// <summary>
		/// token.CaseContext is read once, during this call, and handed to WorkDelegate.Create
		/// together with the delegate. The Work receives the context through the delegate wrapper,
		/// not through its input slot.
		/// </summary>
		public static Work CreateWork(
			this CaseScopedExecutionToken token,
			System.Action<ICaseContext, IExecutionStatus> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			// Converting the token to ExecutionToken lets these overloads reuse the same Work
			// constructor as the plain-token overloads.
			return new Work(
				(ExecutionToken)token,
				null,
				WorkDelegate.Create( work, token.CaseContext ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}



		public static Work CreateWork(
			this CaseScopedExecutionToken token,
			System.Func<ICaseContext, IExecutionStatus, Task> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work(
				(ExecutionToken)token,
				null,
				WorkDelegate.Create( work, token.CaseContext ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}

		public static Work<TResult> CreateWork<TResult>(
			this CaseScopedExecutionToken token,
			System.Func<ICaseContext, IExecutionStatus, TResult> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work<TResult>(
				(ExecutionToken)token,
				null,
				WorkDelegate.Create<TResult>( work, token.CaseContext ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}

		/// <summary>
		/// Asynchronous case-scoped result variant. It combines the CaseContext binding with the
		/// explicit &lt;TResult&gt; selection.
		/// </summary>
		public static Work<TResult> CreateWork<TResult>(
			this CaseScopedExecutionToken token,
			System.Func<ICaseContext, IExecutionStatus, Task<TResult>> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work<TResult>(
				(ExecutionToken)token,
				null,
				WorkDelegate.Create<TResult>( work, token.CaseContext ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}


		/// <summary>
		/// A case-scoped token with an input fills both slots: WorkInput.Create for the input and
		/// token.CaseContext inside the delegate wrapper.
		/// </summary>
		public static Work CreateWork<TInput>(
			this CaseScopedExecutionToken token,
			TInput input,
			System.Action<TInput, ICaseContext, IExecutionStatus> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work(
				(ExecutionToken)token,
				WorkInput.Create( input ),
				WorkDelegate.Create( work, token.CaseContext ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}

		public static Work CreateWork<TInput>(
			this CaseScopedExecutionToken token,
			TInput input,
			System.Func<TInput, ICaseContext, IExecutionStatus, Task> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work(
				(ExecutionToken)token,
				WorkInput.Create( input ),
				WorkDelegate.Create( work, token.CaseContext ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}

		/// <summary>
		/// Combines explicit &lt;TInput, TResult&gt; with the CaseContext argument, so the wrapper
		/// carries the input type, the result type and the context.
		/// </summary>
		public static Work<TResult> CreateWork<TInput, TResult>(
			this CaseScopedExecutionToken token,
			TInput input,
			System.Func<TInput, ICaseContext, IExecutionStatus, TResult> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			return new Work<TResult>(
				(ExecutionToken)token,
				WorkInput.Create( input ),
				WorkDelegate.Create<TInput, TResult>( work, token.CaseContext ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}

		public static Work<TResult> CreateWork<TInput, TResult>(
			this CaseScopedExecutionToken token,
			TInput input,
			System.Func<TInput, ICaseContext, IExecutionStatus, Task<TResult>> work,
			ExecutionHint hint = default,
			int millisecondDelay = 0,
			IExecutionStatus? parentStatus = null
		) {
			// As in the plain-token version, the input is wrapped now and the context is read from
			// the token now. Changing either argument expression later does not affect this Work.
			return new Work<TResult>(
				(ExecutionToken)token,
				WorkInput.Create( input ),
				WorkDelegate.Create<TInput, TResult>( work, token.CaseContext ),
				hint,
				millisecondDelay,
				parentStatus
			);
		}


		#endregion
	}

}

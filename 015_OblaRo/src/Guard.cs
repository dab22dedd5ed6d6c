/*
 * Runtime assertion helpers that turn a failed check into a logged exception that an attached
 * debugger can stop on. Each public check evaluates its condition and builds a short readable text
 * of what was expected, often from the caller's own argument text via CallerArgumentExpression. It
 * hands that text, with the caller's member, file and line, to CheckCondition. CheckCondition
 * returns on success; on failure it breaks into an attached debugger, logs the message at the
 * requested level and throws AssertionFailureException. So priorityIfFail changes the log level
 * but never makes a failure non-fatal, and the Throw helpers follow the same break-then-throw path
 * for explicit exceptions.
 */
using JetBrains.Annotations;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

using OblaRo.Collections;
using JetBrains.Annotations;

#nullable enable
namespace OblaRo
{
	/// <summary>
	/// The AssertionMethod and AssertionCondition annotations let JetBrains code analysis assume
	/// after a call that the checked condition held, for example that an argument is non-null after
	/// IsNotNull.
	/// </summary>
	public static class Guard
	{
		/// <summary>
		/// Passes when expression is true. The caller's argument text is quoted, so
		/// Guard.IsTrue(count &gt; 0) failing with no message yields the description "count &gt; 0"
		/// is true and the logged text Assertion failure: Assertion: ""count &gt; 0" is true".
		/// </summary>
		[AssertionMethod]
		public static void IsTrue(
			[AssertionCondition( JetBrains.Annotations.AssertionConditionType.IS_TRUE )]
			bool   expression,
			[CallerArgumentExpression( nameof( expression ) )] string? expressionString = null,
			string?        message            = null,
			LogLevel       priorityIfFail     = LogLevel.Error,
			[CallerMemberName] string? memberName = null,
			[CallerFilePath]   string? sourceFilePath = null,
			[CallerLineNumber] int     sourceLineNumber = 0 )
		{
			CheckCondition( expression,
					"\"" + expressionString + "\" is true",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Mirror of IsTrue: the expression is negated before CheckCondition, so false passes, true
		/// fails, and the description reads "&lt;expression&gt;" is false.
		/// </summary>
		[AssertionMethod]
		public static void IsFalse(
			[AssertionCondition( JetBrains.Annotations.AssertionConditionType.IS_FALSE )]
			bool   expression,
			[CallerArgumentExpression( nameof( expression ) )] string? expressionString = null,
			string?        message            = null,
			LogLevel       priorityIfFail     = LogLevel.Error,
			[CallerMemberName] string? memberName = null,
			[CallerFilePath]   string? sourceFilePath = null,
			[CallerLineNumber] int     sourceLineNumber = 0 )
		{
			CheckCondition( !expression,
					"\"" + expressionString + "\" is false",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Passes when obj is an instance of T at runtime, including subclasses and interface
		/// implementations; a null obj fails because the is-test is false for null. The description
		/// uses typeof(T).Name, so a generic type shows a short name such as List`1 without its
		/// type arguments.
		/// </summary>
		[AssertionMethod]
		public static void IsOfType<T>( object obj,
				[CallerArgumentExpression( nameof( obj ) )] string? objName = null,
				string?        message = null,
				LogLevel       priorityIfFail = LogLevel.Error,
				[CallerMemberName] string? memberName = null,
				[CallerFilePath]   string? sourceFilePath = null,
				[CallerLineNumber] int     sourceLineNumber = 0 )
		{
			CheckCondition( obj is T,
					objName + " is " + typeof( T ).Name,
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Names are not captured automatically here, so callers must pass xName and yName for the
		/// description.
		/// </summary>
		[AssertionMethod]
		public static void ReferencesAreEqual( object x,
			object                             y,
			string                             xName,
			string                             yName,
			string?                            message = null,
			LogLevel                           priorityIfFail                  = LogLevel.Error,
			[CallerMemberName] string?         memberName                      = null,
			[CallerFilePath] string?           sourceFilePath                  = null,
			[CallerLineNumber] int             sourceLineNumber                = 0 )
		{
			// Both parameters are typed object, so == compares references and ignores any Equals
			// or operator overloads on the runtime types; two separately boxed equal value types
			// therefore fail.
			CheckCondition( x == y,
					$"ReferenceEquals({xName}, {yName})",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Inverse of ReferencesAreEqual: passes only when x and y are different references, which
		/// includes one being null and the other not.
		/// </summary>
		[AssertionMethod]
		public static void ReferencesAreNotEqual(
			object x,
			object                             y,
			string                             xName,
			string                             yName,
			string?                            message = null,
			LogLevel                           priorityIfFail = LogLevel.Error,
			[CallerMemberName] string?         memberName = null,
			[CallerFilePath] string?           sourceFilePath = null,
			[CallerLineNumber] int             sourceLineNumber = 0 )
		{
			CheckCondition( x != y,
					$"!ReferenceEquals({xName}, {yName})",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		[AssertionMethod]
		public static void AreEquivalent( IEquivalence? left,
				IEquivalence? right,
				string?       message = null,
				LogLevel      priorityIfFail = LogLevel.Error,
				[CallerMemberName] string? memberName = null,
				[CallerFilePath] string? sourceFilePath = null,
				[CallerLineNumber] int sourceLineNumber = 0 )
		{
			// The null-conditional call yields null when left is null, and null == true is false,
			// so a null left fails even when right is also null; a null right is handed to
			// left.IsEquivalent as is.
			CheckCondition( left?.IsEquivalent( right ) == true,
					$"{left} is equivalent to {right}",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Float comparison within the given tolerance; the tolerance is echoed in the failure text
		/// so the margin used is visible in the log.
		/// </summary>
		[AssertionMethod]
		public static void AreEquivalent( float left,
				float              right,
				Tolerance          tolerance,
				string? message = null,
				LogLevel priorityIfFail = LogLevel.Error,
				[CallerMemberName] string? memberName = null,
				[CallerFilePath]   string? sourceFilePath = null,
				[CallerLineNumber] int     sourceLineNumber = 0 )
		{
			CheckCondition( left.IsEquivalent( right, tolerance ),
					$"{left} is equivalent to {right}, with tolerance ({tolerance})",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Used when T implements IEquivalence; compares through an EquivalenceComparer rather than
		/// calling IsEquivalent directly.
		/// </summary>
		[AssertionMethod]
		public static void AreEquivalent<T>( T left,
				T              right,
				Tolerance?     tolerance = null,
				string?        message   = null,
				LogLevel       priorityIfFail = LogLevel.Error,
				[CallerMemberName] string? memberName = null,
				[CallerFilePath]   string? sourceFilePath = null,
				[CallerLineNumber] int     sourceLineNumber = 0 )
			where T : IEquivalence
		{
			// A null tolerance falls back to Tolerance.DefaultOffset, and that fallback, not null,
			// is what appears in the failure text.
			Tolerance actualTolerance = tolerance ?? Tolerance.DefaultOffset;
			// A new comparer is built per call so each assertion carries its own tolerance.
			EquivalenceComparer<T> comparer = new EquivalenceComparer<T>( actualTolerance );
#pragma warning disable CS8604
			// CS8604 is silenced because left and right can be null for reference types while they
			// are passed as comparer arguments.
			CheckCondition( comparer.Equals( left, right ),
					$"{left} is equivalent to {right}, with tolerance ({actualTolerance})",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
#pragma warning restore CS8604
		}

		/// <summary>
		/// Unconstrained overload that picks its comparison at runtime from the actual values.
		/// </summary>
		[AssertionMethod]
		public static void AreEquivalent<T>( T left,
			T? right,
			string? message = null,
			LogLevel priorityIfFail = LogLevel.Error,
			[CallerMemberName]						string? memberName = null,
			[CallerFilePath]							string? sourceFilePath = null,
			[CallerLineNumber]						int     sourceLineNumber = 0 )
		{
			// Starts from the default equality of T, which is what non-IEquivalence values and
			// nulls are compared with.
			IEqualityComparer<T> comparer = EqualityComparer<T>.Default;
			
			// The test is on runtime values: with T = object, two boxed IEquivalence instances
			// switch to equivalence, while a null on either side keeps default equality, where two
			// nulls are equal and pass.
			if( left is IEquivalence && right is IEquivalence )
			{
				// Uses the comparer's shared default instance, so this overload offers no way to
				// pass a custom tolerance.
				comparer = EquivalenceComparer<T>.Default;
			}
#pragma warning disable CS8604
			CheckCondition( comparer.Equals( left, right ),
					$"{left} is equivalent to {right}",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
#pragma warning restore CS8604
		}

		/// <summary>
		/// String equality with an optional comparer, for example StringComparer.OrdinalIgnoreCase
		/// to ignore case.
		/// </summary>
		[AssertionMethod]
		public static void AreEqual(
			string                     source,
			string?                    expectedValue,
			[CallerArgumentExpression( nameof( source ) )] string? sourceName = null,
			IEqualityComparer<string>? comparer = null,
			string?                    message = null,
			LogLevel                   priorityIfFail = LogLevel.Error,
			[CallerMemberName] string? memberName = null,
			[CallerFilePath] string? sourceFilePath = null,
			[CallerLineNumber] int sourceLineNumber = 0 )
		{
			// A null comparer means the default string equality, which is ordinal and
			// case-sensitive; a null expectedValue only equals a null source.
			if( comparer == null ) comparer = EqualityComparer<string>.Default;
			// For name = "abd" checked against "abc", the description reads name equals abc (its
			// abd), using <comparer type name>; the comparer's runtime type name shows which
			// comparison rule was used.
			CheckCondition( comparer.Equals( source, expectedValue ),
				$"{sourceName} equals {expectedValue} (its {source}), using {comparer.GetType().Name}",
				message,
				priorityIfFail,
				memberName,
				sourceFilePath,
				sourceLineNumber );
		}

		/// <summary>
		/// Value-type equality; the struct constraint lets GetValueName format both sides, spelling
		/// enums with their type name.
		/// </summary>
		[AssertionMethod]
		public static void AreEqual<T>(
			T                                      source,
			T                                      value,
			[CallerArgumentExpression( nameof( source ) )] string? sourceName = null,
			IEqualityComparer<T>? comparer = null,
			string?                                message                         = null,
			LogLevel                               priorityIfFail                  = LogLevel.Error,
			[CallerMemberName] string?             memberName                      = null,
			[CallerFilePath] string?               sourceFilePath                  = null,
			[CallerLineNumber] int                 sourceLineNumber                = 0 )
			where T : struct
		{
			if( comparer == null ) comparer = EqualityComparer<T>.Default;
			// The description puts the expected value first: with an enum Color, checking c
			// holding Red against Blue gives Color.Blue equals c (Color.Red).
			CheckCondition( comparer.Equals( source, value ),
				$"{GetValueName( value )} equals {sourceName} ({GetValueName( source )}), using {comparer.GetType().Name}",
				message,
				priorityIfFail,
				memberName,
				sourceFilePath,
				sourceLineNumber );
		}

		/// <summary>
		/// Inverse of AreEqual&lt;T&gt;: passes when the comparer reports the two values as
		/// different.
		/// </summary>
		[AssertionMethod]
		public static void AreNotEqual<T>(
			T                                      source,
			T                                      value,
			[CallerArgumentExpression( nameof( source ) )] string? sourceName = null,
			IEqualityComparer<T>?                  comparer                        = null,
			string?                                message                         = null,
			LogLevel                               priorityIfFail                  = LogLevel.Error,
			[CallerMemberName] string?             memberName                      = null,
			[CallerFilePath] string?               sourceFilePath                  = null,
			[CallerLineNumber] int                 sourceLineNumber                = 0 )
			where T : struct
		{
			if( comparer == null ) comparer = EqualityComparer<T>.Default;
			CheckCondition( !comparer.Equals( source, value ),
				$"{GetValueName( value )} does not equal {sourceName} ({GetValueName( source )}), using {comparer.GetType().Name}",
				message,
				priorityIfFail,
				memberName,
				sourceFilePath,
				sourceLineNumber );
		}

		/// <summary>
		/// String form of AreNotEqual; both strings are shown in quotes in the failure text, so
		/// empty strings and leading or trailing spaces stay visible.
		/// </summary>
		[AssertionMethod]
		public static void AreNotEqual(
			string                                 source,
			string                                 value,
			[CallerArgumentExpression( nameof( source ) )] string? sourceName = null,
			IEqualityComparer<string>?             comparer                        = null,
			string?                                message                         = null,
			LogLevel                               priorityIfFail                  = LogLevel.Error,
			[CallerMemberName] string?             memberName                      = null,
			[CallerFilePath] string?               sourceFilePath                  = null,
			[CallerLineNumber] int                 sourceLineNumber                = 0 )
		{
			// Without a comparer the check is ordinal and case-sensitive, so "a" and "A" count as
			// different and pass.
			if( comparer == null ) comparer = EqualityComparer<string>.Default;
			CheckCondition( !comparer.Equals( source, value ),
				$"\"{value}\" does not equal {sourceName} (\"{source}\"), using {comparer.GetType().Name}",
				message,
				priorityIfFail,
				memberName,
				sourceFilePath,
				sourceLineNumber );
		}

		/// <summary>
		/// Passes when source equals at least one entry of values under the comparer; an empty
		/// values collection always fails.
		/// </summary>
		[AssertionMethod]
		public static void EqualsAny<T>(
			T                                      source,
			string                                 sourceName,
			IReadOnlyCollection<T>                 values,
			IEqualityComparer<T>?                  comparer                        = null,
			string?                                message                         = null,
			LogLevel                               priorityIfFail                  = LogLevel.Error,
			[CallerMemberName] string?             memberName                      = null,
			[CallerFilePath] string?               sourceFilePath                  = null,
			[CallerLineNumber] int                 sourceLineNumber                = 0 )
			where T : struct
		{
			// The list text is built on every call, before the check, so values is enumerated here
			// and again in Contains; for values 1, 2, 3 and source 5 named x the description is
			// {1, 2, 3} contains 5 (x). A null values throws ArgumentNullException from Select
			// before any assertion runs.
			string valueString = string.Join( ", ", values.Select( GetValueName ) );
			if( comparer == null ) comparer = EqualityComparer<T>.Default;
			// The Contains overload taking a comparer tests each element with that comparer rather
			// than with the element's own Equals.
			CheckCondition( values.Contains( source, comparer ),
				$"{{{valueString}}} contains {GetValueName( source )} ({sourceName}), using {comparer.GetType().Name}",
				message,
				priorityIfFail,
				memberName,
				sourceFilePath,
				sourceLineNumber );
		}

		/// <summary>
		/// Passes when source matches none of values; an empty collection always passes.
		/// </summary>
		[AssertionMethod]
		public static void DoesNotEqualAny<T>(
			T                                      source,
			string                                 sourceName, 
			IReadOnlyCollection<T>                 values,
			IEqualityComparer<T>?                  comparer                        = null,
			string?                                message                         = null,
			LogLevel                               priorityIfFail                  = LogLevel.Error,
			[CallerMemberName] string?             memberName                      = null,
			[CallerFilePath] string?               sourceFilePath                  = null,
			[CallerLineNumber] int                 sourceLineNumber                = 0 )
			where T : struct
		{
			// Same eager formatting as EqualsAny, so a failure lists every candidate value.
			string valueString = string.Join( ", ", values.Select( GetValueName ) );
			if( comparer == null ) comparer = EqualityComparer<T>.Default;
			CheckCondition( !values.Contains( source, comparer ),
				$"{{{valueString}}} does not contain {GetValueName( source )} ({sourceName}), using {comparer.GetType().Name}",
				message,
				priorityIfFail,
				memberName,
				sourceFilePath,
				sourceLineNumber );
		}

		/// <summary>
		/// Checks a Nullable&lt;T&gt;; there is no message parameter, so a failure always logs the
		/// generated valueName.HasValue text, and valueName must be passed by the caller.
		/// </summary>
		[AssertionMethod]
		public static void HasValue<T>( T? value,
				string             valueName,
				LogLevel           priorityIfFail = LogLevel.Error,
				[CallerMemberName] string? memberName = null,
				[CallerFilePath] string? sourceFilePath = null,
				[CallerLineNumber] int sourceLineNumber = 0 )
			where T : struct
		{
			CheckCondition( value.HasValue,
					valueName + ".HasValue",
					null,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Passes only for null; the caller's argument text becomes the name, so IsNull(cache)
		/// fails with the description cache == null.
		/// </summary>
		[AssertionMethod]
		public static void IsNull( object? obj,
				[CallerArgumentExpression( nameof( obj ) )] string? objectName = null,
				LogLevel           priorityIfFail = LogLevel.Error,
				[CallerMemberName] string? memberName = null,
				[CallerFilePath] string? sourceFilePath = null,
				[CallerLineNumber] int sourceLineNumber = 0 )
		{
			CheckCondition( obj == null,
					objectName + " == null",
					null,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// IS_NOT_NULL lets analyzers treat obj as non-null after this call.
		/// </summary>
		[AssertionMethod]
		public static void IsNotNull( 
			[AssertionCondition( JetBrains.Annotations.AssertionConditionType.IS_NOT_NULL )]
			object?            obj,
			[CallerArgumentExpression( nameof( obj ) )] string? objectName = null,
			LogLevel           priorityIfFail = LogLevel.Error,
			[CallerMemberName] string? memberName = null,
			[CallerFilePath] string? sourceFilePath = null,
			[CallerLineNumber] int sourceLineNumber = 0 )
		{
			// obj is typed object, so != null is a plain reference comparison with null.
			CheckCondition( obj != null,
					objectName + " != null",
					null,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Count check for the read-only array type; the actual count is shown in the failure text,
		/// for example 'items' count (0) is between 1 and 4, inclusive.
		/// </summary>
		[AssertionMethod]
		public static void IsCountBetween<T>( int                       min,
				int                                                     max,
				IReadOnlyArray<T>?                                      collection,
				[CallerArgumentExpression( nameof( collection ) )] string? collectionName = null,
				string?                                                 message          = null,
				LogLevel                                                priorityIfFail   = LogLevel.Error,
				[CallerMemberName] string?                              memberName       = null,
				[CallerFilePath]   string?                              sourceFilePath   = null,
				[CallerLineNumber] int                                  sourceLineNumber = 0 )
		{
			// Count is read twice, once for the check and once for the text.
			CheckCondition( collection.Count.IsBetween( min, max ),
					$"'{collectionName}' count ({collection.Count}) is between {min} and {max}, inclusive",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Array overload, using Length as the count.
		/// </summary>
		[AssertionMethod]
		public static void IsCountBetween<T>( int min,
				int                                                     max,
				T[]?                                                    array,
				[CallerArgumentExpression( nameof( array ) )] string? arrayName = null,
				string?                                                 message          = null,
				LogLevel                                                priorityIfFail   = LogLevel.Error,
				[CallerMemberName] string?                              memberName       = null,
				[CallerFilePath]   string?                              sourceFilePath   = null,
				[CallerLineNumber] int                                  sourceLineNumber = 0 )
		{
			CheckCondition( array.Length.IsBetween( min, max ),
					$"'{arrayName}' count ({array.Length}) is between {min} and {max}, inclusive",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// IReadOnlyList overload with the same text layout as the other count checks.
		/// </summary>
		[AssertionMethod]
		public static void IsCountBetween<T>( int min,
				int                                                     max,
				IReadOnlyList<T>?                                       collection,
				[CallerArgumentExpression( nameof( collection ) )] string? collectionName = null,
				string?                                                 message          = null,
				LogLevel                                                priorityIfFail   = LogLevel.Error,
				[CallerMemberName] string?                              memberName       = null,
				[CallerFilePath]   string?                              sourceFilePath   = null,
				[CallerLineNumber] int                                  sourceLineNumber = 0 )
		{
			CheckCondition( collection.Count.IsBetween( min, max ),
					$"'{collectionName}' count ({collection.Count}) is between {min} and {max}, inclusive",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Non-generic ICollection overload, for collections that expose only an untyped Count.
		/// </summary>
		[AssertionMethod]
		public static void IsCountBetween( int min,
				int                            max,
				ICollection?                   collection,
				[CallerArgumentExpression( nameof( collection ) )] string? collectionName = null,
				string?                        message          = null,
				LogLevel                       priorityIfFail   = LogLevel.Error,
				[CallerMemberName] string?     memberName       = null,
				[CallerFilePath]   string?     sourceFilePath   = null,
				[CallerLineNumber] int         sourceLineNumber = 0 )
		{
			CheckCondition( collection.Count.IsBetween( min, max ),
					$"'{collectionName}' count ({collection.Count}) is between {min} and {max}, inclusive",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Restricted to reference types so that null is a meaningful element to search for.
		/// </summary>
		[AssertionMethod]
		public static void DoesNotContainNull<T>( IEnumerable<T> collection,
				[CallerArgumentExpression( nameof( collection ) )] string? collectionName = null,
				string?         message        = null,
				LogLevel        priorityIfFail = LogLevel.Error,
				[CallerMemberName] string? memberName       = null,
				[CallerFilePath]   string? sourceFilePath   = null,
				[CallerLineNumber] int     sourceLineNumber = 0 )
			where T : class
		{
			// Enumerable.Contains stops at the first null found; when the sequence is an
			// ICollection<T> it defers to that collection's own Contains, and a lazy sequence is
			// enumerated by this check.
			CheckCondition( !collection.Contains( null ),
					"'" + collectionName + "' does not contain any null values",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Fails both for a null collection and for one with Count 0.
		/// </summary>
		public static void IsNotNullOrEmpty<T>( 
			ICollection<T>? collection,
				[CallerArgumentExpression( nameof( collection ) )] string? collectionName = null,
				string?             message        = null,
				LogLevel            priorityIfFail = LogLevel.Error,
				[CallerMemberName] string? memberName       = null,
				[CallerFilePath]   string? sourceFilePath   = null,
				[CallerLineNumber] int     sourceLineNumber = 0 )
		{
			// The && short-circuit keeps Count from being read on a null collection.
			CheckCondition( collection != null && collection.Count > 0,
					"'" + collectionName + "' is not null or empty",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Checks str.Length against min and max; unlike the count checks, the actual length is not
		/// in the failure text, and the name must be passed in.
		/// </summary>
		[AssertionMethod]
		public static void IsLengthBetween( int min,
				int                          max,
				string                       str,
				string                       strName,
				string?                      message        = null,
				LogLevel                     priorityIfFail = LogLevel.Error,
				[CallerMemberName] string?   memberName     = null,
				[CallerFilePath]   string?   sourceFilePath = null,
				[CallerLineNumber] int       sourceLineNumber = 0 )
		{
			CheckCondition( str.Length.IsBetween( min, max ),
					$"'{strName}' length is between {min} and {max}, inclusive",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Fails for null, empty and whitespace-only text such as "  " or "\t".
		/// </summary>
		public static void IsNotNullOrWhiteSpace( 
			[AssertionCondition( JetBrains.Annotations.AssertionConditionType.IS_NOT_NULL )]
			string? str,
			string                     strName,
			string? message                 = null,
			LogLevel                   priorityIfFail                  = LogLevel.Error,
			[CallerMemberName] string? memberName                      = null,
			[CallerFilePath] string?   sourceFilePath                  = null,
			[CallerLineNumber] int     sourceLineNumber                = 0 )
		{
			CheckCondition( !string.IsNullOrWhiteSpace( str ),
					"'" + strName + "' is not null or whitespace",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Leaves the meaning of empty to the item's own IsEmpty.
		/// </summary>
		public static void IsNotNullOrEmpty( 
			ICanBeEmpty? item,
				[CallerArgumentExpression( nameof( item ) )] string? itemName = null,
				string? message = null,
				LogLevel priorityIfFail = LogLevel.Error,
				[CallerMemberName] string? memberName = null,
				[CallerFilePath] string? sourceFilePath = null,
				[CallerLineNumber] int sourceLineNumber = 0 )
		{
			// Null is tested first so IsEmpty is never read on a null item.
			CheckCondition( item != null && !item.IsEmpty,
					itemName + " is not null or empty",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Zero passes; only values below zero fail.
		/// </summary>
		[AssertionMethod]
		public static void IsNonNegative( int      value,
				[CallerArgumentExpression( nameof( value ) )] string? valueName = null,
				string?                        message        = null,
				LogLevel                       priorityIfFail = LogLevel.Error,
				[CallerMemberName] string?     memberName     = null,
				[CallerFilePath]   string?     sourceFilePath = null,
				[CallerLineNumber] int         sourceLineNumber = 0 )
		{
			CheckCondition( value >= 0,
					valueName + " is non-negative",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}
		/// <summary>
		/// Any value except 0 passes, negative ones included.
		/// </summary>
		[AssertionMethod]
		public static void IsNonZero( int      value,
				[CallerArgumentExpression( nameof( value ) )] string? valueName = null,
				string?                        message        = null,
				LogLevel                       priorityIfFail = LogLevel.Error,
				[CallerMemberName] string?     memberName     = null,
				[CallerFilePath]   string?     sourceFilePath = null,
				[CallerLineNumber] int         sourceLineNumber = 0 )
		{
			CheckCondition( value != 0,
					valueName + " is non-zero",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Float version: -0.0f compares equal to 0 and passes, while NaN fails because every
		/// comparison with NaN is false.
		/// </summary>
		[AssertionMethod]
		public static void IsNonNegative( float      value,
				[CallerArgumentExpression( nameof( value ) )] string? valueName = null,
				string?                        message        = null,
				LogLevel                       priorityIfFail = LogLevel.Error,
				[CallerMemberName] string?     memberName     = null,
				[CallerFilePath]   string?     sourceFilePath = null,
				[CallerLineNumber] int         sourceLineNumber = 0 )
		{
			CheckCondition( value >= 0,
					valueName + " is non-negative",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Inclusive on both ends: with min 1 and max 3, value 3 passes and 4 fails; if min is
		/// greater than max, no value can pass.
		/// </summary>
		[AssertionMethod]
		public static void IsBetween( int                        min,
				int                                             max,
				int                                             value,
				[CallerArgumentExpression( nameof( value ) )] string? valueName = null,
				string?                                         message        = null,
				LogLevel                                        priorityIfFail = LogLevel.Error,
				[CallerMemberName] string?     memberName     = null,
				[CallerFilePath]   string?     sourceFilePath = null,
				[CallerLineNumber] int         sourceLineNumber = 0 )
		{
			// The compiler fills valueName from the caller's argument text, so it is null only
			// when a caller passes null explicitly; the value's own text then stands in, giving
			// for example 7 is between 1 and 5, inclusive.
			if( valueName == null )
			{
				valueName = value.ToString();
			}

			CheckCondition( min <= value && value <= max,
					$"{valueName} is between {min} and {max}, inclusive",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber);
		}

		/// <summary>
		/// Float version of the inclusive range check; a NaN value fails both comparisons.
		/// </summary>
		[AssertionMethod]
		public static void IsBetween( float                     min,
				float                                             max,
				float                                             value,
				[CallerArgumentExpression( nameof( value ) )] string? valueName = null,
				string?                                           message        = null,
				LogLevel                                          priorityIfFail = LogLevel.Error,
				[CallerMemberName] string?     memberName     = null,
				[CallerFilePath]   string?     sourceFilePath = null,
				[CallerLineNumber] int         sourceLineNumber = 0 )
		{
			if( valueName == null )
			{
				// The fallback name uses invariant culture, while min and max in the interpolated
				// text below are formatted with the current culture.
				valueName = value.ToString( CultureInfo.InvariantCulture );
			}

			CheckCondition( min <= value && value <= max,
					$"{valueName} is between {min} and {max}, inclusive",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber);
		}

		/// <summary>
		/// Passes when value is above greaterThan or within the tolerance of it; a null tolerance
		/// uses Tolerance.DefaultOffset.
		/// </summary>
		[AssertionMethod]
		public static void IsGreaterThanOrEquivalent( float value,
                       string valueName,
                       float greaterThan,
                       Tolerance? tolerance = null,
                       string? message = null,
                       LogLevel priorityIfFail = LogLevel.Error,
                       [CallerMemberName] string? memberName = null,
                       [CallerFilePath] string? sourceFilePath = null,
                       [CallerLineNumber] int sourceLineNumber = 0 )
		{
			CheckCondition( value.IsGreaterThanOrEquivalent( greaterThan, tolerance ?? Tolerance.DefaultOffset ),
					$"{valueName} is greater than {greaterThan}, or equivalent",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Same layout as IsGreaterThanOrEquivalent, but the condition comes from
		/// IsGreaterThanAndNotEquivalent with the same default tolerance.
		/// </summary>
		[AssertionMethod]
		public static void IsGreaterThanAndNotEquivalent( float value,
                       string valueName,
                       float greaterThan,
                       Tolerance? tolerance = null,
                       string? message = null,
                       LogLevel priorityIfFail = LogLevel.Error,
                       [CallerMemberName] string? memberName = null,
                       [CallerFilePath] string? sourceFilePath = null,
                       [CallerLineNumber] int sourceLineNumber = 0 )
		{
			CheckCondition( value.IsGreaterThanAndNotEquivalent( greaterThan, tolerance ?? Tolerance.DefaultOffset ),
					$"{valueName} is greater than {greaterThan}, and not equivalent",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		[AssertionMethod]
		public static void IsNotNanOrInfinity(	float value,
				[CallerArgumentExpression( nameof( value ) )] string? valueName = null,
				string? message = null,
				LogLevel priorityIfFail = LogLevel.Error,
				[CallerMemberName] string? memberName = null,
				[CallerFilePath]   string? sourceFilePath = null,
				[CallerLineNumber] int     sourceLineNumber = 0 )
		{
			// If a caller passes null for valueName, this nested check fails first; its caller
			// info then points at this method rather than the original caller, and its description
			// reads valueName != null.
			IsNotNull( valueName, nameof(valueName) );

			// float.IsInfinity covers both positive and negative infinity, so NaN and either
			// infinity all fail.
			CheckCondition( !float.IsNaN( value ) && !float.IsInfinity( value ),
					valueName + " is not NaN or Infinity",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Vector version; the NaN and infinity tests come from the Vector type's own methods.
		/// </summary>
		[AssertionMethod]
		public static void IsNotNanOrInfinity( Vector value,
                [CallerArgumentExpression( nameof( value ) )] string? valueName = null,
                string? message = null,
                LogLevel priorityIfFail = LogLevel.Error,
                [CallerMemberName] string? memberName = null,
                [CallerFilePath]   string? sourceFilePath = null,
                [CallerLineNumber] int     sourceLineNumber = 0 )
		{
			IsNotNull( valueName, nameof(valueName) );

			CheckCondition( !value.IsNaN() && !value.IsInfinity(),
					valueName + " is not NaN or Infinity",
					message,
					priorityIfFail,
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}
		/// <summary>
		/// Returns whether it broke: false with no debugger attached, so a run outside a debugger
		/// never pauses here; it is called before every throw in this class.
		/// </summary>
		public static bool Break() 
		{
			if ( !Debugger.IsAttached )
				return false;
			Debugger.Break();
			return true;
		}

		/// <summary>
		/// Creates a LogMessage for the exception at Error level under Guard_ThrownErrors, breaks,
		/// then throws. Declared void, so the compiler does not know it never returns, and callers
		/// may still need a return or throw after it.
		/// </summary>
		public static void Throw( Exception ex,
				[CallerMemberName] string? memberName = null,
				[CallerFilePath]   string? sourceFilePath = null,
				[CallerLineNumber] int     sourceLineNumber = 0 )
		{
			// The exception's Message goes in as the short text and ToString(), which includes the
			// type and any stack trace, as the detail; the caller's member, file and line are
			// forwarded so the record points at the call site.
			new LogMessage( ex.Message,
					ex.ToString(),
					LogLevel.Error,
					LogAspect.Guard_ThrownErrors,
					ex,
					memberName,
					sourceFilePath,
					sourceLineNumber );

			Break();

			// The exact exception object passed in is thrown, so its type reaches the caller's
			// catch blocks unchanged.
			throw ex;
		}

		/// <summary>
		/// Wraps the message in an InvalidOperationException and forwards the caller info, so the
		/// logged location is the original call site, not this method.
		/// </summary>
		public static void Throw( string message,
				[CallerMemberName] string? memberName = null,
				[CallerFilePath]   string? sourceFilePath = null,
				[CallerLineNumber] int     sourceLineNumber = 0 )
		{
			Throw( new InvalidOperationException( message ),
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// For branches that should be unreachable; throws InvalidOperationException with a fixed
		/// text.
		/// </summary>
		public static void ThrowUnexpected(
				[CallerMemberName] string? memberName = null,
				[CallerFilePath]   string? sourceFilePath = null,
				[CallerLineNumber] int     sourceLineNumber = 0 )
		{
			Throw( "Encountered an unexpected state.",
					memberName,
					sourceFilePath,
					sourceLineNumber );
		}

		/// <summary>
		/// Single failure path shared by every check above.
		/// </summary>
		[AssertionMethod]
		private static bool CheckCondition( bool condition,
				string conditionString,
				string? message,
				LogLevel priorityIfFail,
				string? memberName,
				string? sourceFilePath,
				int     sourceLineNumber )
		{
			// The only value returned is true; a failed check leaves through the throw at the end.
			if( condition )
			{
				return true;
			}

			// An empty or whitespace-only caller message counts as missing and is replaced by the
			// quoted condition text.
			if(string.IsNullOrWhiteSpace( message ))
			{
				message = "Assertion: \"" + conditionString + "\"";
			}

			// The prefix is added to caller messages too, so "index in range" becomes Assertion
			// failure: index in range.
			message = "Assertion failure: " + message;

			// Breaking before logging stops an attached debugger while the failing frame is still
			// on the stack.
			Break();

			// A fixed text asking to close and relaunch the application is passed along with the
			// built message, the caller's level and the caller location.
			Log.Message(
				"Something's gone wrong. Close and relaunch OblaRo as soon as possible.\r\n\r\n" + 
				"Please see the log file for more information.",
				message, 
				priorityIfFail, 
				LogAspect.Guard_AssertionFailures, 
				true,
				memberName,
				sourceFilePath,
				sourceLineNumber );

			// Thrown whatever priorityIfFail is; the exception carries the bare condition text
			// separately from the prefixed message.
			throw new AssertionFailureException( conditionString, message );
		}

		/// <summary>
		/// Formats struct values for the failure texts of the equality and membership checks.
		/// </summary>
		private static string GetValueName<T>( T value )
			where T : struct
		{
			// Enums are prefixed with their type name, so Red of an enum Color prints as
			// Color.Red; other structs use their own ToString.
			if( value is Enum )
			{
				return $"{value.GetType().Name}.{value}";
			}
			// A ToString override that returns null becomes an empty string.
			return value.ToString() ?? string.Empty;
		}

		public static bool IsVerboseDebuggingEnabled { get; set; }
		public static bool IsDebuggerAttached { get; set; }
	}
}

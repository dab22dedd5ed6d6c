/*
 * A read-only array of disposable elements that disposes each element in turn when it is itself
 * disposed; every constructor hands its source to ReadOnlyArray.
 */
namespace OblaRo.Collections;

public class DisposableReadOnlyArray<T> : ReadOnlyArray<T>, IDisposableReadOnlyArray<T>
	where T : IDisposable
{
	public DisposableReadOnlyArray( IReadOnlyArray<T> source ) : base( source )
	{
	}

	public DisposableReadOnlyArray( T[] source, bool useAsStorage = false ) : base( source, useAsStorage )
	{
	}

	public DisposableReadOnlyArray( List<T> source, bool useAsStorage = false ) : base( source, useAsStorage )
	{
	}

	public DisposableReadOnlyArray( ICollection<T> source ) : base( source )
	{
	}

	public void Dispose()
	{
		foreach( var i in this )
		{
			// Null elements are skipped rather than failing the whole disposal.
			if( i is null )
				continue;
			
			i.Dispose();
		}
	}

	/// <summary>
	/// One shared instance wrapping ReadOnlyArray&lt;T&gt;.Empty.
	/// </summary>
	public static IDisposableReadOnlyArray<T> Empty { get; } = new DisposableReadOnlyArray<T>( ReadOnlyArray<T>.Empty );
}

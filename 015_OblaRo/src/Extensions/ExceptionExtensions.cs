/*
 * Reduces wrapped exceptions to the one worth reporting, and forwards logging to Log.Handle.
 * Unwrap peels TargetInvocationException and single-item AggregateException layers recursively and
 * prefers an IUserFacingException from the inner chain. ToException turns a list of exceptions
 * into one.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace OblaRo.Extensions
{
    public static class ExceptionExtensions
    {
        public static Exception Unwrap( this Exception ex )
        {
            // These are returned as they are, even when they wrap inner exceptions.
            if( ex is InvalidOperationException || ex is IUserFacingException )
            {
                return ex;
            }

            if( ex.InnerException == null )
            {
                return ex.GetBaseException();
            }

            switch( ex )
            {
                case System.Reflection.TargetInvocationException tie:
                    return tie.InnerException.Unwrap();
                case AggregateException ae when ae.InnerExceptions.Count == 1:
                    return ae.InnerException.Unwrap();
            }

            // An AggregateException with several inners ends up here, and only the InnerException
            // chain starting at its first inner is searched before falling back to the base
            // exception.
            return FirstUserFacing( ex ) ?? ex.GetBaseException();
        }

        /// <summary>
        /// Logs the exception under <paramref name="aspect"/>, as <see cref="Log.Handle"/> does.
        /// </summary>
        public static void Handle( this Exception ex, LogAspect aspect = LogAspect.Other, bool suppressDialog = false,
            [CallerMemberName] string? memberName = null,
            [CallerFilePath] string? sourceFilePath = null,
            [CallerLineNumber] int sourceLineNumber = 0 )
            => Log.Handle( ex, aspect, suppressDialog, memberName, sourceFilePath, sourceLineNumber );

        private static Exception FirstUserFacing( Exception ex )
        {
            // Starts below ex itself and follows InnerException only.
            for( var inner = ex.InnerException; inner != null; inner = inner.InnerException )
            {
                if( inner is IUserFacingException )
                {
                    return inner;
                }
            }
            return null;
        }


        public static Exception ToException( this OblaRo.Collections.IReadOnlyArray<Exception> e )
        {
            // An empty list gives null; a list of several is wrapped whole, without unwrapping its
            // items.
            if( e.Count == 0 )
            {
                return null;
            }
            if( e.Count == 1 )
            {
                return e[0].Unwrap();
            }
            return new AggregateException( e );
        }
    }
}

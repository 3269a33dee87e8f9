/*
 * A test run asynchronously over an input that gives a result and raises StatusUpdated as its
 * Status changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelleRo.Utilities.Diagnostics
{
    public interface IAsyncTest<TInput, TOutput>
    {
        Exception CaughtException { get; }
        TInput Input { get; }
        TOutput Result { get; }
        Status Status { get; }
        event EventHandler<Status> StatusUpdated;
        Task<TOutput> Run(CancellationToken cancellationToken);
    }
}

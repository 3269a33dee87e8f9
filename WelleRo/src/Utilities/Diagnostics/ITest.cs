/*
 * Contract for a cancellable test that takes an input and reports its result, any caught
 * exception, and its status changes.
 */
using System;
using System.Threading;

namespace WelleRo.Utilities.Diagnostics
{
    public interface ITest<TInput, TOutput>
    {
        Exception CaughtException { get; }
        TInput Input { get; }
        TOutput Result { get; }
        Status Status { get; }
        event EventHandler<Status> StatusUpdated;
        /// <summary>
        /// Returns a test with the same input and output types.
        /// </summary>
        ITest<TInput, TOutput> Run(CancellationToken token);
    }
}

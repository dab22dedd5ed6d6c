using System;
using System.Threading.Tasks;

namespace OblaRo;

/// <summary>
/// Represents the method that handles an event asynchronously.
/// </summary>
/// <param name="sender">The source of the event.</param>
/// <param name="e">An object that contains the event data.</param>
/// <returns>A threading task for the event.</returns>
public delegate Task AsyncEventHandler(object? sender, EventArgs e);

/// <summary>
/// Represents the method that handles an event asynchronously.
/// </summary>
/// <typeparam name="TArgs">The type of the event data.</typeparam>
/// <param name="sender">The source of the event.</param>
/// <param name="e">An object that contains the event data.</param>
/// <returns>A threading task for the event.</returns>
public delegate Task AsyncEventHandler<in TArgs>(object? sender, TArgs e)
    where TArgs : EventArgs;

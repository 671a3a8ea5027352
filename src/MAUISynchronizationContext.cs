/*
 * Routes each callback posted to this synchronization context onto the MAUI main thread.
 */
using System;
using System.Threading;
using Microsoft.Maui.ApplicationModel;

namespace G70xToolMP;

public class MAUISynchronizationContext:SynchronizationContext
{
    /// <summary>
    /// Post returns without waiting for the callback, and any exception the callback throws is
    /// caught below and discarded.
    /// </summary>
    public override async void Post(SendOrPostCallback runnable, object? state)
    {
        try
        {
            await MainThread.InvokeOnMainThreadAsync(() => runnable(state));
        }
        catch (Exception)
        {
                
        }

    }
}

/*
 * Posts callbacks onto a UI DispatcherQueue and throws InvalidOperationException when the queue
 * refuses work, rather than dropping it.
 */
using Microsoft.UI.Dispatching;

namespace CrossInput.Windows;

internal sealed class DispatcherContext(DispatcherQueue dispatcher) : System.Threading.SynchronizationContext {
  public override void Post(System.Threading.SendOrPostCallback callback, object? state) {
    if (!dispatcher.TryEnqueue(() => callback(state))) throw new System.InvalidOperationException("UI dispatcher is shutting down");
  }
}

using System.Diagnostics.Tracing;

namespace Confio.Internal;

/// <summary>Events for failures that the library reports without throwing.</summary>
[EventSource(Name = "Confio")]
internal sealed class ConfigurationDiagnostics : EventSource
{
    internal static readonly ConfigurationDiagnostics Log = new();

    /// <summary>Cleanup after a failed startup threw; the startup's own exception is the one that propagates.</summary>
    [Event(1, Level = EventLevel.Warning, Message = "Cleanup after a failed startup threw {0}.")]
    public void CleanupFailed(string exceptionType) => WriteEvent(1, exceptionType);
}

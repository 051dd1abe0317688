// Stand-in for Revit's API (ExternalEvent): Revit calls the handler when it is next idle; the stand-in, which is
// always idle, calls it at once on the UIApplication of the session the event was created in.
namespace Autodesk.Revit.UI;

public enum ExternalEventRequest { Accepted, Denied }

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public class ExternalEvent : IDisposable
{
    private readonly IExternalEventHandler _handler;
    private readonly UIApplication _app;
    private bool _disposed;

    private ExternalEvent(IExternalEventHandler handler, UIApplication app) { _handler = handler; _app = app; }

    public static ExternalEvent Create(IExternalEventHandler handler) =>
        new ExternalEvent(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(handler)), UIApplication.Current);

    /// <summary>Runs the handler on the session's UIApplication; denied when disposed or made outside a session.</summary>
    public ExternalEventRequest Raise()
    {
        if (_disposed || _app == null) return ExternalEventRequest.Denied;
        _handler.Execute(_app);
        return ExternalEventRequest.Accepted;
    }

    public void Dispose() => _disposed = true;
}

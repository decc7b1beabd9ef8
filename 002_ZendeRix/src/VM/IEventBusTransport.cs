namespace ZendeRix.VM;

/// <summary>
/// Polling or future push (WebSocket/SSE) — listeners only see <see cref="TaskEvent"/>.
/// </summary>
public interface IEventBusTransport {
    /// <summary>
    /// A delegate, so the tenant can change after start; it may return null.
    /// </summary>
    Task StartAsync(Func<string?> tenantProvider, Action<TaskEvent> onReceived);
    Task PublishAsync(TaskEvent evt);
    void Stop();
}

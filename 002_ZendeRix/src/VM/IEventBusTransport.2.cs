using ZendeRix.Models;
using System;
using System.Threading.Tasks;

namespace ZendeRix.VM;

/// <summary>
/// Unified event bus transport contract.
/// StompEventBusServer implements both StartAsync and PublishAsync (server side).
/// StompEventBusClient implements only PublishAsync (client side, no-op for server concerns).
/// </summary>
public interface IEventBusTransport
{
    /// <summary>Start listening for events. Only meaningful on the server side.</summary>
    Task StartAsync(Func<string> tenantProvider, Action<TaskEvent> onReceived);

    /// <summary>Publish an event to the bus. Client: stamps + applies local command. Server: stamps + broadcasts.</summary>
    Task PublishAsync(TaskEvent evt);

    /// <summary>Stop listening and tear down the transport.</summary>
    void Stop();
}

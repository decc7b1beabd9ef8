// STAND-IN. The remote-support host (a remote-desktop host that lets a support machine see and
// control this computer) is not part of this build and is not rebuilt here. This file holds only
// the members RemoteAgentHandoff uses: the host never starts (StartAsync reports that remote
// support is not available), there is never a current agent, and so no session is ever in use.
using System;
using System.Threading.Tasks;

namespace PelbeVan.cs;

/// <summary>Stand-in for the remote-support host: remote support is not available.</summary>
public static class RemoteSupportHost
{
    public const string NotAvailable = "Remote support is not available in this build of PelbeVan.";

    /// <summary>The running host agent; always null because the host never starts.</summary>
    public static RemoteHostAgent? Current => null;

    /// <summary>The host's ID as shown to the user; empty because there is no host.</summary>
    public static string HostIdDisplay => "";

    /// <summary>Returns an error text (null would mean started); the host never starts.</summary>
    public static Task<string?> StartAsync() => Task.FromResult<string?>(NotAvailable);

    /// <summary>Nothing is hosted, so there is nothing to stop.</summary>
    public static Task StopAsync() => Task.CompletedTask;
}

/// <summary>Stand-in for a host agent: never in a session.</summary>
public sealed class RemoteHostAgent
{
    public bool IsSessionActive => false;

    public RemoteSessionState State => RemoteSessionState.Idle;

    /// <summary>Raised with the reason when a session ends; never raised by the stand-in.</summary>
    public event Action<string>? SessionEnded { add { } remove { } }

    /// <summary>No session runs, so there is nothing to end.</summary>
    public void EndSession(string reason) { }
}

/// <summary>Session states of the host agent.</summary>
public enum RemoteSessionState
{
    Idle,
    WaitingForInvite,
    LeadershipGranted,
    Active
}

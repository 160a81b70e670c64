/*
 * The values one launch of an agent CLI is built from: the task envelope, the provider binary, the
 * ephemeral workspace, the MCP bridge command, the session to start or resume, the prompt and the
 * task's own environment variables. Also the small envelope parts the parser fills (the people
 * named on a task, its retry policy), the envelope's refusal exception with its ERR_DX_ code, and
 * one tested version range of a provider.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Services.AgentHost;

public sealed class AgentLaunchContext
{
    public AgentTaskEnvelope Envelope;
    public ProviderBinary Binary;
    public string Workspace;
    public string? McpCommand;
    /// <summary>The provider session to start (or, with Resume, to continue); null lets the
    /// provider choose and report it.</summary>
    public string? SessionId;
    public bool Resume;
    public string Prompt;
    /// <summary>The task's own variables (its temporary identity); null when it has none.</summary>
    public IDictionary<string, string>? ExtraEnv;
}

/// <summary>A person named on a task envelope.</summary>
public sealed class AgentPerson
{
    public string UserRef = "";
    public string Label = "";
}

/// <summary>What may happen to a task that failed or whose lease expired.</summary>
public sealed class AgentRetryPolicy
{
    /// <summary>The values on_lease_expired may take: a new assignment, a retry, or the task fails.</summary>
    public static readonly string[] OnExpired = { "REASSIGN", "RETRY", "FAIL" };

    public bool Automatic;
    public List<string> ManualRetryBy = new();
    public bool SamePrompt;
    public string? OnLeaseExpired;

    /// <summary>The policy of an envelope that names none: every field unset, which the prompt
    /// reads as no automatic retry, nobody retrying by hand and an expired lease reassigned.</summary>
    public static AgentRetryPolicy Default() => new();
}

/// <summary>An envelope that failed validation, with its stable ERR_DX_ code.</summary>
public sealed class AgentEnvelopeException : Exception
{
    public string Code { get; }
    public AgentEnvelopeException(string code, string message) : base(message) { Code = code ?? ""; }
}

/// <summary>A range of provider versions known to work, both ends included.</summary>
public sealed class TestedVersionRange
{
    public string Provider = "";
    public Version Min = new(0, 0);
    public Version Max = new(0, 0);
}

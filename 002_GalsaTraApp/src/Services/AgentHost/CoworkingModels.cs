/*
 * Plain data holders with public fields, exchanged between the master and agent sides of a shared
 * task. They carry a task's identity, its lease with display fields for the local operator, the
 * answers and instructions sent to it, the outcome of a delivery, and key details. Failures
 * surface as CoworkingException with a numeric status and a code. The types hold no references to
 * each other and relate only through the string ids they carry, such as TktId, TaskId and Kid.
 */
namespace GalsaTra.App.Services.AgentHost;

using System.Collections.Generic;

// Wire models for the coworking (master↔agent) transport.

public sealed class CoworkingTaskIdentity
{
    public string Token;      // compact envelope (sealed via DH for master_broker)
    public string TktId;      // plaintext body.tkt_id — the correlation key
    public string ExpiresAt;
    public string HardExpiresAt;
    public string Sealed;     // "master_broker" when sealed
    public string BrokerKid;
    public List<string> Caps = new List<string>();
    /// <summary>
    /// Only emptiness is checked, so any non-empty Sealed value counts as sealed, whatever it says
    /// and whether or not BrokerKid is set.
    /// </summary>
    public bool IsSealed => !string.IsNullOrEmpty(Sealed);
    /// <summary>
    /// The broker suffix is added only when sealed, and a null TktId or BrokerKid concatenates as
    /// an empty string rather than throwing.
    /// </summary>
    public override string ToString() => "task identity " + TktId + (IsSealed ? " (sealed to broker "
        + BrokerKid + ")" : "");
}

public sealed class CoworkingLease
{
    public string TaskId;          // envelope tsk id
    public string LeaseJson;
    public string EnvelopeJson;    // exact envelope bytes as received
    public string Kid;
    public string ContextPackJson;
    public bool OwnerStarted;      // first-token CAS won for this task
    public string StartDeadlineUtc;// owner idle-deadline timer
    // Discovery fields so the local operator can review an incoming task.
    // Treated as display-only.
    public string Title;
    public string RequestedBy;
    public string RequestedVia;
    public CoworkingSpecialCategory SpecialCategory;
    public string Mode;
    public string Provider;
    public string QuotaOwner;
    public string Accountable;
    public string AssigningAgent;
    public string AssigningAgentRuntime;
    public string SendingComputer;
    public string OriginType;
    public string PromptRecordId;
    public string DispatchId;
    /// <summary>
    /// Defaults to true, so a lease created without setting this field requires an owner start.
    /// </summary>
    public bool OwnerStartRequired = true;
}

public sealed class CoworkingAnswers
{
    public string ResumePromptSha256;
    public string ResumePromptRecordId;
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add to it or enumerate it without a
    /// null check; the same holds for Items and Caps.
    /// </summary>
    public List<CoworkingAnswer> Answers = new List<CoworkingAnswer>();
}

public sealed class CoworkingAnswer
{
    public string Id;
    public string By;
    public string Body;
}

public sealed class CoworkingDeliveryResult
{
    public string State;          // "recorded" | "duplicate_line"
    public string Recorded;
    public bool Cancel;           // envelope flips to canceled mid-wait
}

public sealed class CoworkingInstructions
{
    public string Audit;
    public List<CoworkingInstruction> Items = new List<CoworkingInstruction>();
}

public sealed class CoworkingInstruction
{
    public string Id;
    public int Seq;
    public string Type;
    public string Subtype;
    public string By;
    public string Prompt;
    public string PromptSha256;
    public string InstructionHash;
}

public sealed class CoworkingKeyInfo
{
    public string Kid;
    public string PublicKeyPem;
    public string RotationFromKid;
    public string RotationToKid;
    public string RotationSig;
}

public sealed class CoworkingException : System.Exception
{
    public int Status;
    public string Code;
    /// <summary>
    /// Status and Code are kept beside the base message so callers can branch on them without
    /// parsing the message text.
    /// </summary>
    public CoworkingException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }
}

namespace IxlaTec.Core.Server;

/// <summary>
/// Unknown is first, so a default StepState value reads as unknown rather than as a verdict.
/// </summary>
public enum StepState { Unknown, NotApplicable, Pending, Ok, Warning, Missing }

/// <summary>A single checklist row an admin can act on. Immutable value shape (init-only).</summary>
public sealed record SetupStep(string Title, StepState State, string Detail, StepAction Action = StepAction.None);

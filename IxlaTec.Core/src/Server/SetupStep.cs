namespace IxlaTec.Core.Server;

/// <summary>A single checklist row an admin can act on. Immutable value shape (init-only).</summary>
public sealed record SetupStep(string Title, StepState State, string Detail, StepAction Action = StepAction.None);

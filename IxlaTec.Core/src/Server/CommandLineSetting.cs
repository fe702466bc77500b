namespace IxlaTec.Core.Server;

/// <summary>How command-line arguments are accepted.</summary>
public enum CommandLineSetting
{
    /// <summary>
    /// No explicit values are given, so reordering members changes their numbers.
    /// </summary>
    NotAllowed,
    AnyAllowed,
    Required,
}

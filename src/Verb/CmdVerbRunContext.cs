namespace IntelliTools.Contracts.Verb;

/// <summary>
/// This type has no members, so calls only show whether null or non-null arrives.
/// </summary>
public class CmdVerbRunContext
{
}

namespace NortaRel.Core;

/// <summary>
/// The viewer's "resume" control message: input held idle during a network transition resumes on
/// the new route. Serialized as JSON with these field names.
/// </summary>
public sealed class ResumeMsg
{
    public string type => "resume";
    public string reason { get; init; } = string.Empty;
    public string appVersion { get; init; } = string.Empty;
}

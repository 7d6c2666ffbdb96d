namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// A refused fan-control command: a coded reply with its message and the utterance it
/// came from, echoed with the command's <c>Type</c> and <c>Id</c>.
/// </summary>
internal sealed record FanControlRefusalReply(string Type, string Id, string Code, string Message, Said MessageSay)
{
    /// <summary>A refusal whose message is the utterance's own English text.</summary>
    public static FanControlRefusalReply For(string type, string id, string code, Said say)
        => new(type, id, code, say.En, say);

    /// <summary>A refusal whose message is given at the call site.</summary>
    public static FanControlRefusalReply For(string type, string id, string code, string message, Said say)
        => new(type, id, code, message, say);
}

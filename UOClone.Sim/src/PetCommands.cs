using System.Text;

namespace UOClone.Sim;

/// <summary>
/// Spoken orders to followers: "all &lt;verb&gt;" for the whole pack, "&lt;name&gt; &lt;verb&gt;"
/// for one; the verbs are follow, guard, kill, patrol, stay and release.
/// </summary>
public static class PetCommands
{
    /// <summary>Lower case, punctuation dropped, runs of spaces made one; null reads as "".</summary>
    public static string Normalize(string text)
    {
        var sb = new StringBuilder();
        foreach (char c in text ?? "")
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (char.IsWhiteSpace(c) && sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        return sb.ToString().TrimEnd();
    }

    /// <summary>The order one verb gives; None for anything else.</summary>
    public static PetCommand ParseVerb(string verb) => Normalize(verb) switch
    {
        "follow" => PetCommand.Follow,
        "stay" => PetCommand.Stay,
        "guard" => PetCommand.Guard,
        "patrol" => PetCommand.Patrol,
        "kill" or "attack" => PetCommand.Kill,
        "release" => PetCommand.Release,
        _ => PetCommand.None,
    };

    /// <summary>An order to every follower ("all follow"); None when the speech is not one.</summary>
    public static PetCommand Parse(string text)
    {
        string said = Normalize(text);
        return said.StartsWith("all ") ? ParseVerb(said[4..]) : PetCommand.None;
    }
}

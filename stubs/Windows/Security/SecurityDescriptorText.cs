// Stand-in helper for the Windows security stand-ins: the "binary form" of a security descriptor
// here, a few lines of UTF-8 text (owner, protected flag, one line an ACE), as kept with a file.
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Lanverel.StandIn.Security;

internal sealed record SecurityDescriptorText(SecurityIdentifier? Owner, RawAcl? Dacl, bool Protected)
{
    private const string Magic = "LSD1";

    /// <summary>
    /// These bytes are UTF-8 text, not the self-relative binary layout Windows uses, so they cannot
    /// be exchanged with real descriptors.
    /// </summary>
    public byte[] ToBytes()
    {
        var text = new StringBuilder(Magic).Append('\n');
        text.Append("O:").Append(Owner?.Value ?? "-").Append('\n');
        text.Append("P:").Append(Protected ? '1' : '0').Append('\n');
        text.Append("D:").Append(Dacl is null ? '-' : '+').Append('\n');
        if (Dacl is not null)
        {
            var e = Dacl.GetEnumerator();
            while (e.MoveNext())
                if (e.Current is QualifiedAce ace)
                    text.Append("A:").Append((int)ace.AceQualifier).Append(':').Append((int)ace.AceFlags)
                        .Append(':').Append(ace.AccessMask.ToString("X8", CultureInfo.InvariantCulture))
                        .Append(':').Append(ace.SecurityIdentifier.Value).Append('\n');
        }
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    public static SecurityDescriptorText Parse(byte[] bytes)
    {
        var lines = Encoding.UTF8.GetString(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0 || lines[0] != Magic)
            throw new ArgumentException("not a security descriptor of this machine", nameof(bytes));
        SecurityIdentifier? owner = null;
        RawAcl? dacl = null;
        var isProtected = false;
        foreach (var line in lines.Skip(1))
        {
            var value = line[2..];
            switch (line[..2])
            {
                case "O:": owner = value == "-" ? null : new SecurityIdentifier(value); break;
                case "P:": isProtected = value == "1"; break;
                case "D:": dacl = value == "-" ? null : new RawAcl(GenericAcl.AclRevision, 4); break;
                case "A:":
                    var parts = value.Split(':', 4);
                    dacl?.InsertAce(dacl.Count, new CommonAce((AceFlags)int.Parse(parts[1], CultureInfo.InvariantCulture),
                        (AceQualifier)int.Parse(parts[0], CultureInfo.InvariantCulture),
                        int.Parse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        new SecurityIdentifier(parts[3]), false, null));
                    break;
            }
        }
        return new SecurityDescriptorText(owner, dacl, isProtected);
    }
}

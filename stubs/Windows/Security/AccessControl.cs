// Stand-in for System.Security.AccessControl (ACEs, RawAcl, RawSecurityDescriptor, file and folder
// security), which throws off Windows. An ACL is a plain list of ACEs; a descriptor's "binary
// form" is this stand-in's own text (SecurityDescriptorText). Reading and setting a file's
// security goes through UnixFile (owner from the file system, the set descriptor kept with the
// file). Only the members the service calls.
using System.Collections;
using System.Security.Principal;
using System.Text;
using Lanverel.StandIn.Security;

namespace System.Security.AccessControl;

/// <summary>Shadows the framework enum so the extension methods below are the ones that bind.</summary>
[Flags]
public enum AccessControlSections
{
    /// <summary>
    /// Only Owner is defined here, while the framework enum also has None, Audit, Access, Group and
    /// All.
    /// </summary>
    Owner = 4,
}

public abstract class GenericAce
{
    protected GenericAce(AceFlags flags) => AceFlags = flags;

    public AceFlags AceFlags { get; }
}

public abstract class QualifiedAce : GenericAce
{
    private readonly byte[]? _opaque;

    protected QualifiedAce(AceFlags flags, AceQualifier qualifier, int accessMask, SecurityIdentifier sid, bool isCallback, byte[]? opaque)
        : base(flags)
    {
        AceQualifier = qualifier;
        AccessMask = accessMask;
        SecurityIdentifier = sid;
        IsCallback = isCallback;
        _opaque = opaque;
    }

    public AceQualifier AceQualifier { get; }
    public int AccessMask { get; }
    public SecurityIdentifier SecurityIdentifier { get; }
    public bool IsCallback { get; }
    public byte[]? GetOpaque() => _opaque;
}

public sealed class CommonAce : QualifiedAce
{
    public CommonAce(AceFlags flags, AceQualifier qualifier, int accessMask, SecurityIdentifier sid, bool isCallback, byte[]? opaque)
        : base(flags, qualifier, accessMask, sid, isCallback, opaque) { }
}

public abstract class GenericAcl : IEnumerable
{
    public static readonly byte AclRevision = 2;
    public abstract int Count { get; }
    public abstract GenericAce this[int index] { get; }
    public AceEnumerator GetEnumerator() => new(this);
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class AceEnumerator : IEnumerator
{
    private readonly GenericAcl _acl;
    private int _index = -1;

    internal AceEnumerator(GenericAcl acl) => _acl = acl;

    public GenericAce Current => _acl[_index];
    object IEnumerator.Current => Current;
    public bool MoveNext() => ++_index < _acl.Count;
    public void Reset() => _index = -1;
}

public sealed class RawAcl : GenericAcl
{
    private readonly List<GenericAce> _aces;

    /// <summary>
    /// The revision argument is ignored and no Revision is kept, unlike the framework RawAcl.
    /// </summary>
    public RawAcl(byte revision, int capacity) => _aces = new List<GenericAce>(capacity);

    public override int Count => _aces.Count;
    public override GenericAce this[int index] => _aces[index];
    public void InsertAce(int index, GenericAce ace) => _aces.Insert(index, ace);
}

/// <summary>A descriptor read from this stand-in's binary form.</summary>
public sealed class RawSecurityDescriptor
{
    public RawSecurityDescriptor(byte[] binaryForm, int offset) =>
        DiscretionaryAcl = SecurityDescriptorText.Parse(binaryForm.AsSpan(offset).ToArray()).Dacl;

    public RawAcl? DiscretionaryAcl { get; }
}

public abstract class AccessRule
{
    protected AccessRule(IdentityReference identity, int accessMask, InheritanceFlags inheritanceFlags,
        PropagationFlags propagationFlags, AccessControlType type)
    {
        IdentityReference = identity;
        AccessMask = accessMask;
        InheritanceFlags = inheritanceFlags;
        PropagationFlags = propagationFlags;
        AccessControlType = type;
    }

    public IdentityReference IdentityReference { get; }
    protected internal int AccessMask { get; }
    public InheritanceFlags InheritanceFlags { get; }
    public PropagationFlags PropagationFlags { get; }
    public AccessControlType AccessControlType { get; }

    internal CommonAce ToAce()
    {
        var flags = AceFlags.None;
        if ((InheritanceFlags & InheritanceFlags.ContainerInherit) != 0) flags |= AceFlags.ContainerInherit;
        if ((InheritanceFlags & InheritanceFlags.ObjectInherit) != 0) flags |= AceFlags.ObjectInherit;
        if ((PropagationFlags & PropagationFlags.InheritOnly) != 0) flags |= AceFlags.InheritOnly;
        if ((PropagationFlags & PropagationFlags.NoPropagateInherit) != 0) flags |= AceFlags.NoPropagateInherit;
        // An NTAccount or other non-SID identity throws here, while the framework translates
        // account names to SIDs when a rule is added.
        var sid = IdentityReference as SecurityIdentifier
                  ?? throw new IdentityNotMappedException("only SIDs are mapped here: " + IdentityReference);
        return new CommonAce(flags,
            AccessControlType == AccessControlType.Deny ? AceQualifier.AccessDenied : AceQualifier.AccessAllowed,
            AccessMask, sid, false, null);
    }
}

public sealed class FileSystemAccessRule : AccessRule
{
    public FileSystemAccessRule(IdentityReference identity, FileSystemRights fileSystemRights,
        InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        : base(identity, MaskOf(fileSystemRights, type), inheritanceFlags, propagationFlags, type) { }

    public FileSystemAccessRule(IdentityReference identity, FileSystemRights fileSystemRights, AccessControlType type)
        : this(identity, fileSystemRights, InheritanceFlags.None, PropagationFlags.None, type) { }

    // As Windows does: an allow grants Synchronize with it, a deny (short of full control) does not deny it.
    private static int MaskOf(FileSystemRights rights, AccessControlType type) =>
        (int)(type == AccessControlType.Allow
            ? rights | FileSystemRights.Synchronize
            : rights == FileSystemRights.FullControl ? rights : rights & ~FileSystemRights.Synchronize);
}

/// <summary>An object's owner and DACL, built up by rules (deny entries first, as Windows orders them).</summary>
public abstract class CommonObjectSecurity
{
    internal SecurityIdentifier? Owner { get; set; }
    internal RawAcl? Dacl { get; set; }
    internal bool Protected { get; set; }

    /// <summary>
    /// Each rule becomes its own ACE, whereas the framework merges a rule into an existing ACE with
    /// the same identity, type and flags.
    /// </summary>
    protected void AddRule(AccessRule rule)
    {
        Dacl ??= new RawAcl(GenericAcl.AclRevision, 4);
        var ace = rule.ToAce();
        var at = Dacl.Count;
        if (ace.AceQualifier == AceQualifier.AccessDenied)
        {
            at = 0;
            while (at < Dacl.Count && Dacl[at] is QualifiedAce { AceQualifier: AceQualifier.AccessDenied }) at++;
        }
        Dacl.InsertAce(at, ace);
    }

    /// <summary>
    /// preserveInheritance is ignored; the framework, when protecting with it true, keeps inherited
    /// entries as explicit ones.
    /// </summary>
    public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance) => Protected = isProtected;

    public IdentityReference? GetOwner(Type targetType) => Owner?.Translate(targetType);

    public byte[] GetSecurityDescriptorBinaryForm() => new SecurityDescriptorText(Owner, Dacl, Protected).ToBytes();
}

public abstract class FileSystemSecurity : CommonObjectSecurity
{
    public void AddAccessRule(FileSystemAccessRule rule) => AddRule(rule);
}

public sealed class DirectorySecurity : FileSystemSecurity
{
    public DirectorySecurity() { }
}

public sealed class FileSecurity : FileSystemSecurity
{
    public FileSecurity() { }
}


/*
 * Defines the pass-or-fail verdict, with its reason text, that the folder and file checks return.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NorviNex;

public readonly record struct AclVerdict(bool Ok, string Why)
{
    public static readonly AclVerdict Pass = new(true, null!);
    public static AclVerdict Fail(string why) => new(false, why);
}

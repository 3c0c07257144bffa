/*
 * Abstracts access-control setup and checks on folders, and opening a file together with its
 * verdict.
 */
using System.IO;

namespace NorviNex;

public interface IAclProbe
{
    void SecureRoot(string root, long epochMs);
    void SecureSub(string dir);
    AclVerdict CheckFolder(string dir);
    Stream OpenRead(string path, out AclVerdict verdict);
}

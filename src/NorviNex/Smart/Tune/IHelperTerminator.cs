/*
 * Abstracts ending a helper process, given its pid, expected path and a not-before time.
 */
namespace NorviNex.Smart.Tune;

public interface IHelperTerminator
{
    HelperTerminateResult TryTerminate(int pid, string expectedPath, long notBeforeEpochMs);
}

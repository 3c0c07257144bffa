/*
 * Answers whether a process is alive, given its id, start time in milliseconds and image.
 */
namespace NorviNex;

public interface IProcessProbe
{
    bool Alive(int pid, long procStartMs, string image);
}

/*
 * Names load plans; Off is 0, so default(LoadPlan) is Off.
 */
namespace NorviNex.Smart.Tune;

public enum LoadPlan
{
    Off = 0,
    FreeThenTarget = 1,
    Target = 2,
}

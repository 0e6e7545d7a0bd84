/*
 * Fixed limits: an age in days, a cache lifetime in hours, a file count.
 */
namespace Plugins.CustomTitle;

internal static class Consts
{
    public const int MaximumAgeOfAutomaticDestinationInDays = 30;

    public const int CacheDurationInHours = 1;

    public const int MaximumCachedFileCount = 100;
}

/*
 * Immutable pair that ties a jump-list AutomaticDestination to a DateTime; both are set once in
 * the constructor and exposed only through read-only properties.
 */
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{
    private readonly AutomaticDestination automaticDestination;

    private readonly DateTime timestamp;

    public AutomaticDestination AutomaticDestination => automaticDestination;

    public DateTime Timestamp => timestamp;

    public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
    {
        this.automaticDestination = automaticDestination;
        this.timestamp = timestamp;
    }
}

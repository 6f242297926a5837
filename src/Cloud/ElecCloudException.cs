/*
 * An exception that carries a message plus three independent flags (offline, refused,
 * maybe-arrived). Each flag is false unless the caller sets it.
 */
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Cloud;

internal sealed class ElecCloudException : Exception
{
    public ElecCloudException(string message, bool offline = false, bool refused = false, bool maybeArrived = false)
        : base(message)
    {
        Offline = offline; Refused = refused; MaybeArrived = maybeArrived;
    }
    public bool Offline { get; }
    public bool Refused { get; }
    public bool MaybeArrived { get; }
}

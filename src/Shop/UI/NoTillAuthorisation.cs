/*
 * Gathers small shared UI pieces: fixed edition wording (mark, description, and the offline
 * promise with its heading), an interface for objects that take a key press and return a bool, and
 * three toast kinds.
 */
using System.Windows.Input;
using TellaLor.Shop.Auth;

namespace TellaLor.Shop.UI;

internal static class EditionWords
{
    public const string Product = "SolneTix";
    public const string Mark = "ELECTRONICS CLOUD";
    public const string What = "Billing and stock for mobile and electronics shops. IMEI and serial numbers, warranty and repairs - on every counter in the shop.";
    public const string PromiseHead = "WORKS OFFLINE, CATCHES UP AFTER";
    public const string Promise = "Sign in once, with internet. After that every screen goes on working with the line down. When it comes back, this counter and every other one in your shop are brought into step, and a copy of your books is kept on our servers.";
}

public interface IHandleShortcuts { bool Handle(Key key); }

public enum ToastKind { Good, Bad, Warn }

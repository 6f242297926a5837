/*
 * Pairs an Id with a Name in an immutable record, compared by value.
 */
namespace TellaLor.Shop.UI.Camera;

public sealed record CameraChoice(string Id, string Name);

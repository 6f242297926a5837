/*
 * Declares the asynchronous staff-login operations: listing staff, inviting a manager to a branch
 * with a password, confirming a login by code and resending that code. Each accepts an optional
 * cancellation token.
 */
using TellaLor.Shop;
using TellaLor.Shop.UI;

namespace TellaLor.Cloud;

internal interface IStaffLogins
{
    Task<List<ElecCloudClient.StaffLogin>> StaffAsync(CancellationToken cancellationToken = default);
    Task<ElecCloudClient.StaffLogin> InviteManagerAsync(string name, string email, string password, string branchId, CancellationToken cancellationToken = default);
    Task<ElecCloudClient.StaffLogin> ConfirmStaffAsync(Guid id, string code, CancellationToken cancellationToken = default);
    Task ResendStaffCodeAsync(Guid id, CancellationToken cancellationToken = default);
}

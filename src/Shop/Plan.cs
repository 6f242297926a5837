namespace TellaLor.Shop
{
    /// <summary>
    /// What the shop's plan allows, as far as this program knows it.
    /// </summary>
    public static class Plan
    {
        /// <summary>
        /// How many branches the plan allows. Blank means no limit.
        /// </summary>
        public static int? Branches { get; set; }

        /// <summary>
        /// Whether the shop may be given another branch, counting the ones it has
        /// already made.
        /// </summary>
        public static bool RoomForAnotherBranch(int already)
            => Branches is not { } n || already < n;
    }
}

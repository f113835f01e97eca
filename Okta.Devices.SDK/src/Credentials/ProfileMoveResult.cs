namespace Okta.Devices.SDK.Credentials
{
    /// <summary>
    /// Profile mover return value
    /// </summary>
    public enum ProfileMoveResult
    {
        /// <summary>
        /// Initial value
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// To indicate the profile is already moved.
        /// </summary>
        AlreadyMoved,

        /// <summary>
        /// To indicate the profile move succeded.
        /// </summary>
        Moved,

        /// <summary>
        /// To indicate the profile move failed for an unknown reason.
        /// </summary>
        MoveFailed,

        /// <summary>
        /// To indicate profile move failed and it is reverted back to the non-metro store.
        /// </summary>
        MoveFailedAndReverted,

        /// <summary>
        /// To indicate the profile is broken as it could not be moved nor reverted back.
        /// </summary>
        BrokenProfile,

        /// <summary>
        /// To indicate the account or its profile was not found.
        /// </summary>
        ProfileNotFound,

        /// <summary>
        /// To indicate the move failed and the profile works again from its original location.
        /// </summary>
        InconsistentOriginal
    }
}

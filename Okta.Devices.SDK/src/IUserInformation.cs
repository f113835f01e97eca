namespace Okta.Devices.SDK
{
    /// <summary>
    /// Read-only profile of the signed-in user, scoped to one org.
    /// </summary>
    public interface IUserInformation
    {
        /// <summary>
        /// Gets the Okta unique id of the user. Read Only.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets the user's first name. Read Only.
        /// </summary>
        string FirstName { get; }

        /// <summary>
        /// Gets the user's last name. Read Only.
        /// </summary>
        string LastName { get; }

        /// <summary>
        /// Gets the user's username. Read Only.
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// Gets the user's full name. Read Only.
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Gets the user's zone info. Read Only.
        /// </summary>
        string ZoneInfo { get; }

        /// <summary>
        /// Gets the limited form of the username. In email the outcome is the same as <see cref="UserName"/>.
        /// Read Only.
        /// </summary>
        string Login { get; }

        /// <summary>
        /// Gets the current organization id. Read Only.
        /// </summary>
        string OrganizationId { get; }
    }
}

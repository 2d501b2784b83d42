namespace AccessControlUI
{
    /// <summary>
    /// The logged-in level, lowest first: the login loops while below User, an Installer has
    /// less than an Admin, and Soltedex is an Admin who gave the master password.
    /// </summary>
    public enum AuthUser
    {
        NoUser,
        User,
        Installer,
        Admin,
        Soltedex
    }
}

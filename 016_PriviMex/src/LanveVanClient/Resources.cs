namespace LanveVanClient
{
    /// <summary>
    /// The sign-in window's messages.
    /// </summary>
    public static class Resources
    {
        public static string passwordIsNotDefined
        {
            get { return "The password is not defined"; }
        }

        public static string userNameBothInstallKeyDefined
        {
            get { return "Define either a user name or an installation key, not both"; }
        }

        public static string userNameOrInstallKeyShouldBe
        {
            get { return "A user name or an installation key should be defined"; }
        }
    }
}

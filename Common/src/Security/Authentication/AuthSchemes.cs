namespace Common.Security.Authentication
{
    /// <summary>
    /// Each value is the constant's own name. A scheme registered or requested by that string stops
    /// matching if the value changes.
    /// </summary>
    public static class AuthSchemes
    {
        //Authentication scheme for azure
        public const string AzureAuthenticationScheme = "AzureAuthenticationScheme";
        //Authentication scheme for azure Velsato
        public const string AzureW365AuthenticationScheme = "AzureW365AuthenticationScheme";
        //Authentication scheme for matrix
        public const string MatrixAuthenticationScheme = "MatrixAuthenticationScheme";
        //Authentication scheme for custom
        public const string CustomAuthenticationScheme = "CustomAuthenticationScheme";
        //Authentication scheme for both azure and custom
        public const string AuthenticationScheme = "AuthenticationScheme";
    }
}

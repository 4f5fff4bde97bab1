namespace Common.Utils
{
    public static class StringResolver
    {
        /// <summary>
        /// Maps a few Win32 error codes to fixed English text. Any other code comes back as its
        /// decimal string, e.g. 2 gives "2".
        /// </summary>
        public static string GetErrorMessageFromWin32ErrorCode(int errorCode)
        {
            string errorMessageString = string.Empty;
            switch (errorCode)
            {
                case 0:
                    errorMessageString = "Success";
                    break;
                case 5:
                    errorMessageString = "Access is denied";
                    break;
                case 65:
                    errorMessageString = "Network access is denied";
                    break;
                case 1300:
                    errorMessageString = "Not all privileges or groups referenced are assigned to the caller";
                    break;
                case 1314:
                    errorMessageString = "A required privilege is not held by the client";
                    break;
                case 1351:
                    // The verbatim literal keeps the line break and leading spaces in the message.
                    errorMessageString = @"Configuration information could not be read from the domain controller,
                                  either because the machine is unavailable, or access has been denied";
                    break;
                case 1722:
                    errorMessageString = "The RPC server is unavailable";
                    break;
                case 7037:
                    errorMessageString = "Your interactive logon privilege has been disabled. Please contact your administrator";
                    break;
                default:
                    errorMessageString = errorCode.ToString();
                    break;
            }
            return errorMessageString;
        }
    }    
}

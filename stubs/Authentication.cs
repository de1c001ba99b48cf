// Stand-in for the host platform: the login results (Kingdee.BOS.Authentication) and the account
// helper's standard answers.
using Kingdee.BOS.Authentication;

namespace Kingdee.BOS.Authentication
{
    public enum LoginResultType
    {
        Success,
        Failure,
        Failed,
        WrongPassword,
        ChangePassword,
        PasswordExpiration,
        NameOrPasswordError_Account,
        NameOrPasswordError_NoMultiAccount,
        OtherClientLoginOut
    }

    public class LoginResult
    {
        public LoginResultType LoginResultType { get; set; }

        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class AcctServiceHelper
    {
        public static LoginResult NotExistsEnabledDataCenter()
        {
            return new LoginResult { LoginResultType = LoginResultType.Failure, Message = "No data centre is enabled." };
        }

        public static LoginResult NotExistsSRMEnabledDataCenter()
        {
            return new LoginResult { LoginResultType = LoginResultType.Failure, Message = "No data centre is enabled for SRM." };
        }
    }
}

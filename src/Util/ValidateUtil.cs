/*
 * Checks an authorization code by passing it with a fixed salt to GenVSecurityPW and comparing the
 * result with the string stored under the ClearAndInitDataAuthCode parameter for user -1. Only an
 * exact string match passes.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Util
{
    /// <summary>
    /// 授权码校验：使用盐值对授权码加密，与参数中保存的授权内容比较
    /// </summary>
    internal static class ValidateUtil
    {
        private const string _salt = "<SALT>";
        private const string _validateKey = "ClearAndInitDataAuthCode";
        public static bool ValidateAuthCode(Context ctx, string authCode)
        {
            var strAuthCode = ConfidentialDataSecurityUtil.GenVSecurityPW(authCode, _salt);
            var userPara = ServiceHelper.GetService<IUserParameterService>();
            var licensePW = userPara.Load(ctx, _validateKey, -1L);
            if (licensePW == strAuthCode)
            {
                return true;
            }
            return false;
        }
    }
}

using Common.NETCore.Utility;
using System;

namespace Common.Service.Utility
{
    /// <summary>
    /// 审计信息
    /// </summary>
    internal static class Audit
    {
        /// <summary>
        /// 当前时间
        /// </summary>
        internal static DateTime Now => DateTime.Now;

        /// <summary>
        /// 当前用户ID
        /// </summary>
        internal static string UserId => Session.Config.User().Id!;
    }
}

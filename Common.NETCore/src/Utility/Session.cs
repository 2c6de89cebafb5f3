namespace Common.NETCore.Utility;

/// <summary>
/// 会话：当前用户由调用方按请求（异步流）设置
/// </summary>
public class Session
{
    private static readonly AsyncLocal<SessionUser?> CurrentUser = new();

    /// <summary>
    /// 会话配置
    /// </summary>
    public static Session Config { get; } = new();

    /// <summary>
    /// 获取当前用户；未设置时返回无 Id 的用户
    /// </summary>
    /// <returns>当前用户</returns>
    public SessionUser User() => CurrentUser.Value ?? new SessionUser();

    /// <summary>
    /// 设置当前用户
    /// </summary>
    /// <param name="user">当前用户</param>
    public void User(SessionUser user) => CurrentUser.Value = user;
}

/// <summary>
/// 会话用户
/// </summary>
public class SessionUser
{
    /// <summary>
    /// 用户 Id
    /// </summary>
    public string? Id { get; set; }
}

/*
 * Exception the services throw when a rule fails; Program's middleware sends its message as the
 * response body.
 */
namespace IM_API.Exceptions;

/// <summary>
/// 业务异常：服务检查到的错误，接口返回 400
/// </summary>
public class BaseException : Exception
{
    public BaseException(string message) : base(message)
    {
    }
}

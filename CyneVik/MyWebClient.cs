/*
 * Configures a WebClient whose requests time out after the given number of seconds, so 30 becomes
 * 30000 ms, and whose strings use UTF-8.
 */
using System;
using System.Net;
using System.Text;

namespace CyneVik;

/// <summary>
/// 带超时的 WebClient（使用默认代理）
/// </summary>
public class MyWebClient : WebClient
{
    private readonly int _timeoutSeconds;

    public MyWebClient(int timeoutSeconds)
    {
        _timeoutSeconds = timeoutSeconds;
        Encoding = Encoding.UTF8;
    }

    protected override WebRequest GetWebRequest(Uri address)
    {
        var request = base.GetWebRequest(address);
        request.Timeout = _timeoutSeconds * 1000;
        return request;
    }
}

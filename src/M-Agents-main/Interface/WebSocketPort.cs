/*
 * Exposes one static delegate through which modules send a method and content to the cloud.
 */
using System.Threading.Tasks;

namespace Interface
{
    /// <summary>
    /// 云服务请求
    /// </summary>
    public delegate Task<string> CloudRequestAsyncHandle(string method, string Content);

    /// <summary>
    /// 供其他模块使用的云服务接口
    /// </summary>
    public static class WebSocketPort
    {
        public static CloudRequestAsyncHandle CloudRequestAsync;
    }
}

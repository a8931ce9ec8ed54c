// 替身 (stand-in): OneNote 网络服务及其 Microsoft 登录。这里无法连接 OneNote，也从不登录：
// 笔记本读取令牌缓存（真实库登录前也是如此）并说明是否找到，分区取自工作目录下 OneNote/<笔记本名> 中的文件夹。
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace OneNoteWR
{
    #region 委托定义
    /// <summary>
    /// 标准输出流事件类
    /// </summary>
    public delegate void ShowMsgHandle(object text);
    /// <summary>
    /// 读取令牌缓存
    /// </summary>
    public delegate Task<byte[]> GetTokenCacheHandle();
    /// <summary>
    /// 保存令牌缓存
    /// </summary>
    public delegate Task SetTokenCacheHandle(byte[] token);
    /// <summary>
    /// 登录状态改变
    /// </summary>
    public delegate Task SignInStateHandle();
    /// <summary>
    /// 分区已刷新
    /// </summary>
    public delegate void SectionsRefreshedHandle();
    #endregion

    /// <summary>
    /// Microsoft 账户登录
    /// </summary>
    public static class Auth
    {
        public static AuthenticationResult AuthResult;
        public static event GetTokenCacheHandle GetTokenCache;
        public static event SetTokenCacheHandle SetTokenCache;
        public static event SignInStateHandle SignedIn;
        public static event SignInStateHandle SignedOut;

        /// <summary>
        /// 程序已交出令牌缓存
        /// </summary>
        internal static bool HasTokenCache { get { return GetTokenCache != null; } }

        /// <summary>
        /// 通过 GetTokenCache 读取令牌缓存，无则为 null
        /// </summary>
        internal static async Task<byte[]> ReadTokenCache()
        {
            GetTokenCacheHandle handle = GetTokenCache;
            return handle == null ? null : await handle();
        }
    }

    /// <summary>
    /// OneNote 网络服务
    /// </summary>
    public static class WebOneNote
    {
        /// <summary>
        /// 程序交出令牌缓存（GetTokenCache 有处理者）后即已启动
        /// </summary>
        public static bool IsStarted { get { return Auth.HasTokenCache; } }
        public static event ShowMsgHandle ShowMsg;
    }

    /// <summary>
    /// 一个 OneNote 笔记本
    /// </summary>
    public class WebOneNoteBook : IDisposable
    {
        private readonly string name;
        public event ShowMsgHandle ShowMsg;
        public event SectionsRefreshedHandle SectionsRefreshed;
        /// <summary>
        /// 分区名 -> id
        /// </summary>
        public Dictionary<string, string> Sections = new Dictionary<string, string>();

        public WebOneNoteBook(string name)
        {
            this.name = name;
        }

        public async Task Load()
        {
            byte[] cache = await Auth.ReadTokenCache();
            ShowMsg?.Invoke("OneNote " + name + ": " + (cache == null ? "no token cache found, not signed in" : "token cache found"));
            string folder = Path.Combine("OneNote", name);
            Dictionary<string, string> sections = new Dictionary<string, string>();
            if (Directory.Exists(folder))
            {
                foreach (string section in Directory.GetDirectories(folder))
                {
                    sections[Path.GetFileName(section)] = section;
                }
            }
            Sections = sections;
            SectionsRefreshed?.Invoke();
        }

        public void Dispose()
        {
            Sections = new Dictionary<string, string>();
        }
    }
}

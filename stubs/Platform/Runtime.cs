// Stand-in for the host platform's runtime helpers: the background worker, the log, extension
// loading and the password hash.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Kingdee.BOS.KDThread
{
    public class AsynResult
    {
        public bool Success { get; set; }

        public Exception Exception { get; set; }
    }

    /// <summary>
    /// 后台任务：在后台线程执行，结束后回调其结果
    /// </summary>
    public static class MainWorker
    {
        public static void QuequeTask(Context ctx, Action action, Action<AsynResult> callback)
        {
            Task.Run(() =>
            {
                AsynResult result = new AsynResult { Success = true };
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    result = new AsynResult { Success = false, Exception = ex };
                }
                callback(result);
            });
        }

        /// <summary>
        /// 写出异常链上的每一条消息
        /// </summary>
        public static void BuildExceptionMessage(Exception ex, StringBuilder sb)
        {
            for (; ex != null; ex = ex.InnerException)
            {
                sb.AppendLine(ex.Message);
            }
        }
    }
}

namespace Kingdee.BOS.Log
{
    /// <summary>
    /// 日志：每条一行写到标准错误
    /// </summary>
    public static class Logger
    {
        public static void Info(string category, string message)
        {
            Console.Error.WriteLine("INFO " + category + " " + message);
        }

        public static void Error(string category, string message, Exception ex)
        {
            Console.Error.WriteLine("ERROR " + category + " " + message + " " + ex?.Message);
        }
    }
}

namespace Kingdee.BOS.Core.Util
{
    /// <summary>
    /// 按程序集限定类名创建扩展
    /// </summary>
    public static class PlugInUtil<T>
    {
        public static T CreatePlugIn(string className)
        {
            Type type = Type.GetType(className);
            return type != null && Activator.CreateInstance(type) is T plugIn ? plugIn : default(T);
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class ConfidentialDataSecurityUtil
    {
        /// <summary>
        /// 盐值加文本的SHA-256十六进制摘要
        /// </summary>
        public static string GenVSecurityPW(string text, string salt)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(salt + text)));
        }
    }
}

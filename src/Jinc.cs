using System.Linq;
using System.Web;

namespace Norraria
{
    /// <summary>
    /// Jinc 的摘要说明
    /// </summary>
    public class Jinc
    {
        /// <summary>
        /// 取当前请求的查询参数
        /// </summary>
        /// <param name="name">参数名</param>
        /// <returns>参数值，请求中没有时为null</returns>
        public static string getQuery(string name)
        {
            return HttpContext.Current.Request.QueryString[name];
        }

        /// <summary>
        /// 是否为int.Parse可读的整数（只含数字）
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static bool isInt(string text)
        {
            int i;
            return !string.IsNullOrEmpty(text) && text.All(char.IsDigit) && int.TryParse(text, out i);
        }
    }
}

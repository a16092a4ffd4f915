using System;
using System.Text;

namespace Alnoza.Warden
{
    /// <summary>控制台初始化: 挂接父控制台之后调用, 使中文输出不乱码。</summary>
    public static class ConsoleHelper
    {
        public static void Initialize()
        {
            try
            {
                // No byte-order mark, so redirected output and pipes start with the text itself.
                Console.OutputEncoding = new UTF8Encoding(false);
            }
            catch
            {
            }
        }
    }
}

/*
 * Builds every file path the program uses from the directory of the running assembly, so each copy
 * keeps its own configuration, state, status and logs. Each property recomputes its path on every
 * access rather than caching it.
 */
using System;
using System.IO;

namespace Alnoza.Warden
{
    /// <summary>
    /// 程序文件位置。所有文件都放在程序所在目录下, 测试运行与正式运行互不干扰。
    /// </summary>
    public static class ProductInfo
    {
        /// <summary>正在运行的 3389wardenService.exe 所在目录。</summary>
        public static string AppDir
        {
            // Relies on the assembly having a file location; every other path here is built from
            // this one.
            get { return Path.GetDirectoryName(typeof(ProductInfo).Assembly.Location); }
        }

        /// <summary>配置文件 config.json。</summary>
        public static string ConfigFile
        {
            get { return Path.Combine(AppDir, "config.json"); }
        }

        /// <summary>日志目录: 事件快照、诊断报告与运行日志。</summary>
        public static string IncidentLogDir
        {
            get { return Path.Combine(AppDir, "logs"); }
        }

        /// <summary>防护改动记录(GuardStateFile)。</summary>
        public static string StateFile
        {
            get { return Path.Combine(AppDir, "state.json"); }
        }

        /// <summary>服务回写的实时状态(GuardStatus)。</summary>
        public static string StatusFile
        {
            get { return Path.Combine(AppDir, "status.json"); }
        }
    }
}

/*
 * Reads the Windows service's description, display name and service name once, from the .config
 * file of the assembly that defines ProjectInstaller. A built-in default is used for any setting
 * that is absent.
 */
using System.Configuration;
using System.Reflection;
using System.Windows;

namespace DordaNia
{
    public class BCServiceConfiger
    {
        static BCServiceConfiger()
        {
            Assembly service = Assembly.GetAssembly(typeof(ProjectInstaller)); //获取自定义类程序集名称的实例
            // Given this path, OpenExeConfiguration opens that assembly's own .config, not the
            // config of whatever process loads the class.
            Configuration cfa = ConfigurationManager.OpenExeConfiguration(service.Location);
            //打开可执行的配置文件*.exe.config


            if (cfa.AppSettings.Settings["Description"] == null)
            {
               Description = ("恒康ERP电商自动下载订单及自动同步库存模块");
            }
            else
            {
                Description = cfa.AppSettings.Settings["Description"].Value.ToString();
            }


            if (cfa.AppSettings.Settings["DisplayName"] == null)
            {
                DisplayName = ("恒康ERP[电商自动同步服务]");
            }
            else
            {
                DisplayName = cfa.AppSettings.Settings["DisplayName"].Value.ToString();
            }

            if (cfa.AppSettings.Settings["ServiceName"] == null)
            {
                ServiceName = ("BC.Service");
            }
            else
            {
                ServiceName = cfa.AppSettings.Settings["ServiceName"].Value.ToString();
            }
        }


        /// <summary>
        /// Public setters let code replace these values after the static constructor has filled
        /// them.
        /// </summary>
        public static string Description { set; get; }
        /// <summary>
        /// 服务显示名
        /// </summary>
        public static string DisplayName { set; get; }
        /// <summary>
        /// 服务命令
        /// </summary>
        public static string ServiceName { set; get; }
    }
}

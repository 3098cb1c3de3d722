/*
 * Windows service host. OnStart loads the configured connection string into the shared database
 * settings after checking that the database answers, then starts the DataCenter with its run flag
 * set. OnStop logs and stops the DataCenter. StockDataCenter also calls the static UpdateDbInfo
 * before each pass, so the connection string is read from the config file again every time.
 */
using System;
using System.ServiceProcess;


using BC.SDKLog;
using System.Configuration;
using System.Reflection;
using FrmBCApi;
using System.Data.SqlClient;
using System.Data;
namespace DordaNia
{
    public class Service1 : ServiceBase
    {
        DataCenter center = new DataCenter();

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public Service1()
        {
            InitializeComponent();
        }
       
        protected override void OnStart(string[] args)
        {
            Loger.WriteLog("mcWindowsService:         Service Started" + System.DateTime.Now.ToString() + "\n");

            // Applies to connections created through ServicePointManager from now on, so it is set
            // before any worker starts.
            System.Net.ServicePointManager.DefaultConnectionLimit = 128;
            UpdateDbInfo(true);
            // IsRund starts true, and worker loops such as StockDataCenter.Rund keep going while
            // it stays true. CurrentID gives this start a fresh identity.
            DataCenterPara Para = new DataCenterPara()
            {
                IsRund = true, StartDTM = DateTime.Now, CurrentID = Guid.NewGuid()
            };
            center.Start(ref Para);
        }

        /// <summary>
        /// Lock object, so that calls from service start and from worker threads do not interleave
        /// their config reads and settings assignments.
        /// </summary>
        static object instance=new object();

        public static void UpdateDbInfo(bool test=false)
        {
            lock (instance) { 

            var assembly = Assembly.GetAssembly(typeof(ProjectInstaller));
            // Opens the config file that belongs to the assembly containing ProjectInstaller,
            // found from that assembly's location.
            Configuration config =
                    ConfigurationManager.OpenExeConfiguration(assembly.Location);

            // This lookup sits outside the try, so a missing ConnString entry throws a
            // NullReferenceException to the caller instead of being logged.
            string connString =
               config.ConnectionStrings
                  .ConnectionStrings["ConnString"].ConnectionString;

                try
                {
                    if (test) { 
                        var state = AbsDataCenter.TestDBService(connString);
                        Loger.WriteLog("连接数据库结果:" + state + ",如果是Fase表示数据库连接配置有误！");
                        if (!state)
                        {
                            // This exception is caught by the handler below, which only logs it.
                            // The settings assignments are skipped in that case, and OnStart goes
                            // on to start the DataCenter.
                            throw new Exception("数据库配置有误！服务启动失败！");
                        }
                    }
                    FacPUB.SysParam.CallType = "ADO";
                    FacPUB.SysParam.ConnectionString = connString;
                    string calltype = "ADO";
                    DBHelperConfig.CallType = calltype;
                    DBHelperConfig.connString = connString;
                    DataTable dt = null;
                    if (test) { 
                         // Only the call with test set runs this query.
                         dt = FacPUB.Wordbook.ExecutQuery("select 1 ");

                    }
                }
                catch (Exception ex) {
                    Loger.WriteLog(ex.Message + ex.StackTrace);
                    Loger.WriteLog("服务启动发生异常！");
                }
            }
        }

        protected override void OnStop()
        {
            Loger.WriteLog("mcWindowsService:         Service Stop" + System.DateTime.Now.ToString() + "\n");
            center.Stop();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Base disposal runs whether or not components exists.
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "BC.Service";
            this.ServiceName = BCServiceConfiger.ServiceName;
        }
    }

}

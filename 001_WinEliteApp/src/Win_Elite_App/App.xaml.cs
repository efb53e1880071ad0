using System;
using System.Windows;
using Win_Elite_App.Utilities;
using System.Threading;
using System.IO;
using Win_Elite_App.NamePipe;
using System.Globalization;
using System.Management;

namespace Win_Elite_App
{
    public partial class App : Application
    {
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\" + @"Setting.ini");

        //NamePipe
        public const string INTANCEMUTEXGUID = "{3FBAC8F8-1BDD-4A72-B53A-9E1CBF4846A8}";
        private static SingleInstance singleInstance;
        public Mutex  mutex = new Mutex(false, "GarnoViaV3");

        public string ShortCutPlan = string.Empty;

        public bool Copying = false;
        /// <summary>
        /// The language of the program's strings: the one chosen in the preferences (registry
        /// value UserLanguage), else the language of Windows.
        /// </summary>
        public void LoadResource()
        {
            string LaungCode = new global::Common.Common_Function().getRegistryValue("UserLanguage").ToString();

            try
            {
                if (LaungCode == "")
                {
                    LaungCode = CultureInfo.CurrentUICulture.Name;
                }
                global_var.UserLanguage = LaungCode;
                CulturesHelper.ChangeCulture(new CultureInfo(LaungCode));
            }
            catch (Exception )
            {
                global_var.UserLanguage = "en-US";
            }
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            string[] Args = Environment.GetCommandLineArgs();

            AppLog.CheckLog();
            AppLog.CheckIsDebug();

            global_var.windowsOS = new GoogleTracker("UA-XXXXXXXX-X").OSVerInfo();
            global_var.bWin7 = global_var.windowsOS == WhatEvent.OS_Win7;

            //Loadresource
            LoadResource();

            global_var.OTBSolution = RwIni.ReadValue(global_var.IniOTBSection, global_var.IniOTBType);

            //Server or Client
            if (mutex.WaitOne(1))
            {
                // Without a supported drive the program still starts; the Device page asks for
                // the drive and the function menu stays locked.
                CheckProduct.bTranscendUSB = CheckProduct.CheckTranscendUSB();


                if (Args.Length >= 2)
                {
                    try
                    {
                        ShortCutPlan = Args[1];
                    }
                    catch (Exception e1)
                    {
                        AppLog.LogEX("Launch Shorcut Plan Fail", e1.ToString());
                    }
                }
            }
            else
            {
                mutex.Close();
                PipeClient pipeClient = new PipeClient();

                if (Args.Length < 2)
                {
                    //BringToTop
                    pipeClient.SendMsg(PipeDef._ElitePipeName, "<BringToTop>", 10000);
                }
                else
                {
                    pipeClient.SendMsg(PipeDef._ElitePipeName, Args[1], 10000);
                }

                Application.Current.Shutdown();
            }

        }

        public static bool SingleInstance()
        {
            // create & initialize single instance class (to allow only one instance of the application)
            singleInstance = new SingleInstance(INTANCEMUTEXGUID);
            // test if this is the only instance running
            if (!singleInstance.IsSingleInstance)
            {
                return false;
            }
            return true;
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            if (mutex != null)
            {
                mutex.Close();
            }
        }
    }
}

using System;
using System.Windows;
using win_elite_csharp.Utilities;
using System.Threading;
using System.IO;
using win_elite_csharp.Main;
using win_elite_csharp.NamePipe;
using System.Globalization;
using System.Management;

namespace win_elite_csharp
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
        public void LoadResource()
        {
            //Setting Resource File
            ResourceDictionary X = new ResourceDictionary();
            ResourceDictionary Y = new ResourceDictionary();

            X.Source = new Uri("pack://application:,,,/GarnoVia;component/Resource/UI_Styles.xaml");
            string LaungCode = string.Empty;

            try
            {
                string IniLang = RwIni.ReadValue("Setting", "Language");
                if ((IniLang != "NULL") && (IniLang != ""))
                {
                    Y.Source = new Uri("pack://application:,,,/GarnoVia;component/Resource/MUI/" + IniLang + ".xaml");
                }
                else
                {
                    string CUIC = CultureInfo.CurrentUICulture.ToString().ToUpper();

                    //已知特別語言處理
                    if (CUIC.Equals("PT-BR"))
                        LaungCode = "pt"; //葡文
                    else if ((CUIC.Equals("NO"))||(CUIC.Equals("NB-NO"))||(CUIC.Equals("NN-NO")))
                        LaungCode = "no"; //挪文
                    else
                        LaungCode = CultureInfo.CurrentUICulture.Parent.Name;

                    Y.Source = new Uri("pack://application:,,,/GarnoVia;component/Resource/MUI/" + LaungCode.ToLower() + ".xaml");
                    RwIni.WriteValue("Setting", "Language", LaungCode.ToLower());
                }
            }
            catch (Exception )
            {
                Y.Source = new Uri("pack://application:,,,/GarnoVia;component/Resource/MUI/en.xaml");
            }

            if (Resources.MergedDictionaries.Count > 0)
            {
                Resources.MergedDictionaries.Clear();
            }


            if (X != null)
            {
                Resources.MergedDictionaries.Add(X);
            }
            if (Y != null)
            {
                Resources.MergedDictionaries.Add(Y);
            }
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            string[] Args = Environment.GetCommandLineArgs();

            AppLog.CheckLog();
            AppLog.CheckIsDebug();

            //Loadresource
            LoadResource();

            //Server or Client
            if (mutex.WaitOne(1))
            {
                if(!CheckProduct.CheckTranscendUSB())
                {
                    MessageBox.Show((string)Application.Current.FindResource("MSG_PlugStoreJetToRegister"), "Drive Elite", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Application.Current.Shutdown();
                }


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
                PipeClient P1 = new PipeClient();

                if (Args.Length < 2)
                {
                    //BringToTop
                    P1.SendMsg(PipeDef._ElitePipeName, "<BringToTop>", 10000);
                }
                else
                {
                    P1.SendMsg(PipeDef._ElitePipeName, Args[1], 10000);
                }

                Application.Current.Shutdown();
            }

        }

        //Change Language
        public void ChangeLanguage(string langcode)
        {
            ResourceDictionary X = new ResourceDictionary();
            X.Source = new Uri("pack://application:,,,/GarnoVia;component/Resource/MUI/" + langcode + ".xaml");
            if (X != null)
            {   try
                {
                    Resources.MergedDictionaries.RemoveAt(1);
                    Resources.MergedDictionaries.Add(X);
                    RwIni.WriteValue("Setting", "Language", langcode);
                }
                catch
                {

                }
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

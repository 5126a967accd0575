namespace SolraDex.AgyoLogSender
{
    using SolraDex.AgyoPrivacy.DebugLog;
    using SolraDex.AgyoPrivacy.Fwk;

    public class App : System.Windows.Application
    {
        public App()
        {
            Startup += Application_Startup;
            Exit += Application_Exit;
        }

        /// <summary>
        ///     Application Entry Point.
        /// </summary>
        [System.STAThread]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            try
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                LogWriter.Instance.Write(DebugLogMode.ForceLog, ">>>>START!");


                if (e.Args == null || e.Args.Length == 0)
                {
                    if (!AgyoPrivacyParamsReader.Instance.IsDebugModeOn)
                    {
                        LogWriter.Instance.Write(DebugLogMode.Debug, "Program started directly without parameters.");
                        System.Windows.MessageBox.Show("Impossibile avviare direttamente il programma!");
                        return;
                    }
                }

                string paramString;
                if (AgyoPrivacyParamsReader.Instance.IsDebugModeOn)
                {
                    LogWriter.Instance.Write(DebugLogMode.ForceLog, "Debug Mode On");
                    paramString = AgyoPrivacyParamsReader.Instance.LaunchParams;
                }
                else
                {
                    paramString = e.Args[0];
                }

                var senderParams = SenderParams.CreateParams(paramString);
                LogWriter.Instance.Write(DebugLogMode.Debug, "Parameters created successfully.");

                new LogSender(senderParams).Send();
            }
            catch (System.Exception ex)
            {
                LogWriter.Instance.Write("Startup", ex);
            }
            finally
            {
                LogWriter.Instance.Write(DebugLogMode.ForceLog, "<<<<END!");
                Shutdown();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            var resourceLocater =
                new System.Uri("/SolraDex.AgyoLogSender;component/app.xaml", System.UriKind.Relative);
            LoadComponent(this, resourceLocater);
        }


        /// <summary>
        ///     Place code to cleanup the application on exit.
        /// </summary>
        private void Application_Exit(object sender, System.EventArgs e)
        {
        }

        private bool _contentLoaded;
    }
}

/*
 * Entry point that sets up a handler for unhandled exceptions, loads settings, then starts the web
 * service through the ServiceContext and stays in its run loop. The context is created before the
 * handler so the handler can call Exit on it. The web service is closed only after Run returns.
 */
using System;
using System.Threading;
using System.Text;
using EasyGame;
namespace VELVADOR
{
    class Program
    {
        static void Main(string[] args)
        {
            Thread.CurrentThread.Name = "Main";
            ServiceContext ctx = new ServiceContext();
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Exception ex = (Exception)e.ExceptionObject;
                // Walks the InnerException chain, logging each outer exception as Error and only
                // the innermost one as Fatal. For example, A wrapping B logs A as Error and B as
                // Fatal.
                while (ex.InnerException != null)
                {
                    Log.Error("Error message: {0}\n\tCall Stack:{1}", ex.Message, ex.StackTrace);
                    ex = ex.InnerException;
                }
                Log.Fatal("UnhandledException. Error message: {0}\n\tCall Stack:{1}\n\n", ex.Message, ex.StackTrace);
                ctx.Exit();
            };
            try
            {
                Console.InputEncoding = Encoding.UTF8;
                Console.OutputEncoding = Encoding.UTF8;
                // When Load returns false, the default AppSetting values are saved under the same
                // file name, and AppSettings is read after that either way.
                if (!Configuration<AppSetting>.Load("StaticResService.cfg"))
                {
                    Configuration<AppSetting>.Save("StaticResService.cfg");
                }
                if (!Configuration<AppSetting>.AppSettings.debugLog)
                {
                    Log.Disable(LogLevel.DEBUG);
                }
                WebService webService = new WebService();
                ctx.LaunchCmdline(typeof(ICmdline), webService);
                ctx.Run();
                webService.Close();
                Log.Info("close the service.");
            }
            catch (Exception ex)
            {
                Log.Error("service failed. error:{0}", ex.Message);
            }
        }
    }
}

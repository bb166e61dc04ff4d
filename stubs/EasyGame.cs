// Stand-in for the EasyGame framework, which can't be had: the members src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HeyRed.Mime;

namespace EasyGame
{
    public enum LogLevel { DEBUG, INFO, ERROR, FATAL }
    public enum ProtocolFlag { None }
    public enum ServiceStatus { Running }

    public static class Log
    {
        private static readonly bool[] _disabled = new bool[4];

        public static void Disable(LogLevel level) { _disabled[(int)level] = true; }
        public static void Debug(string format, params object[] args) { Write(LogLevel.DEBUG, format, args); }
        public static void Info(string format, params object[] args) { Write(LogLevel.INFO, format, args); }
        public static void Error(string format, params object[] args) { Write(LogLevel.ERROR, format, args); }
        public static void Fatal(string format, params object[] args) { Write(LogLevel.FATAL, format, args); }

        private static void Write(LogLevel level, string format, object[] args)
        {
            if (!_disabled[(int)level])
                Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, string.Format(format, args));
        }
    }

    public static class Configuration<T> where T : new()
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
        public static T AppSettings = new T();

        public static bool Load(string path)
        {
            if (!File.Exists(path))
                return false;
            AppSettings = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
            return true;
        }

        public static void Save(string path) { File.WriteAllText(path, JsonSerializer.Serialize(AppSettings, Options)); }
    }

    public class ServiceContext
    {
        private readonly ManualResetEventSlim _exit = new ManualResetEventSlim();

        public void LaunchCmdline(Type type, object target)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                MethodInfo method = type.GetMethod(args[i]);
                if (method == null)
                    throw new ArgumentException("unknown command: " + args[i]);
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[parameters.Length];
                for (int k = 0; k < values.Length; k++)
                    values[k] = Convert.ChangeType(args[++i], parameters[k].ParameterType);
                (method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, values, null) as Task)?.GetAwaiter().GetResult();
            }
        }

        public void Run()
        {
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Exit(); };
            _exit.Wait();
        }

        public void Exit() { _exit.Set(); }
    }

    public class MonitorSampleDescData { public string Name; public int Item; public int Interval; }
    public struct MonitorSampleData { public int Item; }

    public class ServiceBase
    {
        private readonly List<Timer> _timers = new List<Timer>();
        private StreamWriter _writer;

        public ServiceBase(ProtocolFlag flag) { }

        public ServiceBase ServiceManager { get { return this; } }

        public async Task ConnectServiceManager(string uri, int port, string sessionId, MonitorSampleDescData[] samples)
        {
            TcpClient client = new TcpClient();
            await client.ConnectAsync(uri, port);
            _writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            Send(new { sessionId, samples });
        }

        public void UpdateStatus(ServiceStatus status) { Send(new { status = status.ToString() }); }
        public void UploadMonitorData(DateTime time, MonitorSampleData[] items) { Send(new { time, items }); }

        private void Send(object message)
        {
            lock (_timers)
                _writer?.WriteLine(JsonSerializer.Serialize(message, Configuration<object>.Options));
        }

        public void SetTimer(int interval, int count, Action action)
        {
            Timer timer = null;
            timer = new Timer(state =>
            {
                if (count-- != 0)
                    action();
                else
                    timer.Dispose();
            }, null, interval, interval);
            _timers.Add(timer);
        }

        public void Close() { }
    }

    public class WebServiceHolder
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Func<HttpListenerContext, bool>> _handlers = new List<Func<HttpListenerContext, bool>>();

        public void AddHostUrl(string url) { _listener.Prefixes.Add(url); }
        public void AddMIMEType(string extension, string type) { MimeTypesMap.AddOrUpdate(type, extension); }

        public void AddFolder(string root, string urlPath, Func<string, HttpListenerContext, bool> filter)
        {
            _handlers.Add(ctx =>
            {
                string path = ctx.Request.Url.LocalPath;
                string file = Path.Join(root, path.Substring(urlPath.Length));
                if (path.Contains("..") || !File.Exists(file))
                    return false;
                if (filter == null || !filter(file, ctx))
                {
                    ctx.Response.ContentType = MimeTypesMap.GetMimeType(file);
                    ctx.Response.Close(File.ReadAllBytes(file), true);
                }
                return true;
            });
        }

        public void AddAction(string method, string path, Action<HttpListenerContext> action)
        {
            _handlers.Insert(0, ctx =>
            {
                if (ctx.Request.HttpMethod != method || ctx.Request.Url.AbsolutePath != path)
                    return false;
                action(ctx);
                return true;
            });
        }

        public void Launch()
        {
            _listener.Start();
            _listener.BeginGetContext(Handle, null);
        }

        private void Handle(IAsyncResult result)
        {
            HttpListenerContext ctx = _listener.EndGetContext(result);
            _listener.BeginGetContext(Handle, null);
            Log.Debug("{0} {1}", ctx.Request.HttpMethod, ctx.Request.Url);
            try
            {
                if (!_handlers.Exists(handler => handler(ctx)))
                    ctx.SendHttpError(HttpStatusCode.NotFound);
            }
            finally
            {
                ctx.Response.Close();
            }
        }
    }

    public static class HttpListenerContextExtensions
    {
        public static void SendHttpError(this HttpListenerContext ctx, HttpStatusCode code)
        {
            ctx.Response.StatusCode = (int)code;
        }
    }
}

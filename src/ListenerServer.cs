using System;
using System.Net;
using System.Text;
using System.Threading;

namespace WelmeTec
{
    /// <summary>
    /// The agent's HTTP listener. Start sets up the log, the firewall port and the directory
    /// entries, then serves requests on ThreadCount threads until Stop closes the listener.
    /// </summary>
    public class ListenerServer
    {
        private AgentConfig config;
        private Logger logger;
        private FWManager fwManager;
        private ADManager adManager;
        private HttpListener listener;

        /// <summary>
        /// Blocks until Stop. The settings are read here, not in a constructor: NV4VService
        /// creates this class long before the service starts.
        /// </summary>
        public void Start()
        {
            config = AgentConfig.Instance;
            logger = Logger.Instance;
            // FWManager writes to the log in its constructor, so the log comes first.
            logger.InstallDir = config.InstallDir;
            logger.MaxLogFileSizeMB = config.MaxLogFileSizeMB;
            logger.Init();
            logger.Write("ListenerServer: Agent {0} starting on port {1} with {2} threads. View server install path: {3}",
                         config.Version, config.Port, config.ThreadCount, config.VMwareViewServerInstallPath);
            fwManager = new FWManager(config);
            if (!fwManager.OpenPorts())
            {
                logger.Write("ListenerServer: Can't open firewall port {0}", config.Port);
            }
            adManager = new ADManager(logger);
            try
            {
                adManager.CreateADEnvironment();
            }
            catch (Exception e)
            {
                logger.Write("ListenerServer: {0}", e.Message);
            }
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add(string.Format("http://+:{0}/", config.Port));
                listener.AuthenticationSchemes = config.NeedToAuthorize
                                                     ? AuthenticationSchemes.Basic
                                                     : AuthenticationSchemes.Anonymous;
                listener.Start();
            }
            catch (Exception e)
            {
                logger.Write("ListenerServer: Can't listen on port {0}: {1}", config.Port, e.Message);
                return;
            }
            var threads = new Thread[config.ThreadCount];
            for (var i = 0; i < threads.Length; i++)
            {
                threads[i] = new Thread(Serve);
                threads[i].Start();
            }
            foreach (var thread in threads)
            {
                thread.Join();
            }
        }

        public void Stop()
        {
            listener.Stop();
            fwManager.ClosePorts();
            logger.Write("ListenerServer: Agent stopped");
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                try
                {
                    HandleRequest(listener.GetContext());
                }
                catch
                {
                    // GetContext throws once Stop closes the listener, which ends the loop. A
                    // client that has gone makes the answer throw; the thread goes on.
                }
            }
        }

        private void HandleRequest(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                if (config.NeedToAuthorize)
                {
                    Authorize(context);
                }
                var text = string.Format("Version: {0}\nDirectoryEntry: {1}\nPoolsOU: {2}\nVCentersOU: {3}\n",
                                         config.Version, adManager.IsDirectoryEntryExist(),
                                         adManager.IsPoolsOUExist(), adManager.IsVCentersOUExist());
                var buffer = Encoding.UTF8.GetBytes(text);
                response.StatusCode = 200;
                response.ContentType = "text/plain";
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
            }
            catch (AuthorizationException e)
            {
                logger.Write("ListenerServer: {0}", e.Message);
                response.StatusCode = 401;
            }
            catch (Exception e)
            {
                logger.Write("ListenerServer: Request {0} failed: {1}", context.Request.Url, e.Message);
                response.StatusCode = 500;
            }
            response.Close();
        }

        /// <summary>
        /// Both the user name and the password must be given: a bind with an empty password is
        /// an anonymous bind, which the directory accepts.
        /// </summary>
        private void Authorize(HttpListenerContext context)
        {
            var identity = context.User == null ? null : context.User.Identity as HttpListenerBasicIdentity;
            var user = identity == null ? "" : identity.Name;
            if (identity == null || string.IsNullOrEmpty(identity.Name) || string.IsNullOrEmpty(identity.Password) ||
                !adManager.IsUserAuthorized(identity.Name, identity.Password))
            {
                throw new AuthorizationException(string.Format("User '{0}' is not authorized", user));
            }
        }
    }
}

/*
 * Starts the built agent as a separate Mono process for each scenario, each with a freshly written
 * registry folder, and checks it from outside: over HTTP through Get, and by reading the log file
 * it leaves in its install folder. Agent builds the start settings, Get polls until the agent
 * answers, and Log reads the log only after the process has been killed or has exited. One test
 * instead drives Logger in this process to check that the log is archived once it grows past its
 * limit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using WelmeTec;
using Xunit;

namespace BranoZo.Tests
{
    /// <summary>
    /// Runs BranoZo.exe under Mono as its users do, each run with a registry folder of its own
    /// (AgentConfig can't load inside the test host). Needs the directory stand-in,
    /// stubs/ldap/start.
    /// </summary>
    public class AgentTests
    {
        private const string Account = "cn=agent,dc=Dalredor,dc=int";
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BranoZo.exe");

        private static string Status
        {
            get
            {
                // The expected body has all three directory checks True. The version comes from
                // the executable's own assembly, so the test holds across version changes.
                return "Version: " + AssemblyName.GetAssemblyName(Exe).Version +
                       "\nDirectoryEntry: True\nPoolsOU: True\nVCentersOU: True\n";
            }
        }

        /// <summary>
        /// Writes the settings into a new registry folder and returns the process with
        /// MONO_REGISTRY_PATH pointed at it; installDir gets the agent's log.
        /// </summary>
        private static ProcessStartInfo Agent(string fileName, string arguments, int port, bool authorize, out string installDir)
        {
            // A new GUID folder per run keeps one run's settings and log apart from any other
            // run's.
            var root = Path.Combine(Path.GetTempPath(), "BranoZo-" + Guid.NewGuid());
            installDir = Path.Combine(root, "agent");
            // MONO_REGISTRY_PATH is set to root below, so this folder stands for the LocalMachine
            // key read from, and values.xml holds its values.
            var key = Path.Combine(root, "LocalMachine", "software", "dalredor");
            Directory.CreateDirectory(installDir);
            Directory.CreateDirectory(key);
            // ThreadCount is written as 0, yet the console test expects the log to report 5
            // threads. The bool authorize is concatenated as "True" or "False".
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n" +
                "<value name=\"ViewAgentPort\" type=\"string\">" + port + "</value>\n" +
                "<value name=\"ViewAgentThreadCount\" type=\"string\">0</value>\n" +
                "<value name=\"ViewAgentInstallDir\" type=\"string\">" + installDir + "</value>\n" +
                "<value name=\"ViewAgentAuthorize\" type=\"string\">" + authorize + "</value>\n" +
                "</values>\n");
            var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = root;
            return info;
        }

        private static string Log(string installDir)
        {
            // FileShare.ReadWrite lets the read open a file that the agent may still hold open for
            // writing.
            using (var stream = new FileStream(Path.Combine(installDir, "ncServerAgent.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Answers the status code and body of a GET, with Basic credentials when user is not
        /// null. Waits up to 30 seconds for the agent to listen.
        /// </summary>
        private static Tuple<int, string> Get(int port, string user, string password)
        {
            // Each pass builds a new request because an HttpWebRequest can be sent only once.
            for (var i = 0; ; i++)
            {
                var request = (HttpWebRequest)WebRequest.Create("http://localhost:" + port + "/");
                if (user != null)
                {
                    // The header is set by hand, so the credentials go with the first request
                    // instead of waiting for a 401 challenge.
                    request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                }
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
                    }
                }
                catch (WebException e)
                {
                    // A WebException that carries a response means the agent answered with an
                    // error status such as 401. That code is returned with an empty body and no
                    // retry.
                    if (e.Response != null)
                    {
                        return Tuple.Create((int)((HttpWebResponse)e.Response).StatusCode, "");
                    }
                    // With no response the agent is not listening yet. Passes 0 to 59 each sleep
                    // 500 ms, about 30 seconds in all, and pass 60 rethrows.
                    if (i == 60)
                    {
                        throw;
                    }
                    Thread.Sleep(500);
                }
            }
        }

        [Fact]
        public void UnsupportedOptionIsReported()
        {
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" -bogus") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal("Option -bogus not supported", output.Trim());
            }
        }

        [Fact]
        public void ConsoleAnswersStatusAndLogsItsStart()
        {
            string installDir;
            // Each test listens on its own port, so an agent still alive from another test can't
            // answer its requests.
            using (var process = Process.Start(Agent("mono", "\"" + Exe + "\" -console", 18891, false, out installDir)))
            {
                try
                {
                    Assert.Equal(Tuple.Create(200, Status), Get(18891, null, null));
                }
                finally
                {
                    // The kill sits in finally so that a failed assertion doesn't leave the agent
                    // running. Waiting for exit lets the log be read after the last write.
                    process.Kill();
                    process.WaitForExit();
                }
            }
            var log = Log(installDir);
            Assert.Contains("-----===== New log session started ======------", log);
            Assert.Contains("starting on port 18891 with 5 threads", log);
            // The firewall is expected to be disabled where these tests run, so the open is logged
            // as skipped.
            Assert.Contains("FWManager: Opening firewall port 18891. Firewall disabled. Operation skipped", log);
            Assert.Contains("Directory entry exist..", log);
        }

        [Fact]
        public void ServiceAnswersAndStopsOnSigterm()
        {
            string installDir;
            // --no-daemon keeps mono-service in the foreground, so the Process object tracks the
            // agent itself. A lock file unique to this run keeps a stale lock from blocking the
            // start.
            var info = Agent("mono-service", "--no-daemon -l:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock") + " \"" + Exe + "\"", 18892, false, out installDir);
            using (var process = Process.Start(info))
            {
                try
                {
                    Assert.Equal(200, Get(18892, null, null).Item1);
                    // SIGTERM makes mono-service stop the service. The log should then show Stop's
                    // firewall close and its final line, and exit is bounded at 30 seconds.
                    Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                    Assert.True(process.WaitForExit(30000));
                }
                finally
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
            var log = Log(installDir);
            Assert.Contains("FWManager: Firewall disabled. Operation skipped", log);
            Assert.Contains("ListenerServer: Agent stopped", log);
        }

        [Fact]
        public void AuthorizationNeedsTheAccountAndItsPassword()
        {
            string installDir;
            using (var process = Process.Start(Agent("mono", "\"" + Exe + "\" -console", 18893, true, out installDir)))
            {
                try
                {
                    // Mono's listener answers a request with no credentials itself.
                    Assert.Equal(401, Get(18893, null, null).Item1);
                    // An empty password would be an anonymous bind, which the directory accepts.
                    Assert.Equal(401, Get(18893, Account, "").Item1);
                    // Only the empty-password request and this one reach Authorize with the
                    // account's name, so the log below should name the account exactly twice.
                    Assert.Equal(401, Get(18893, Account, "wrong").Item1);
                    Assert.Equal(Tuple.Create(200, Status), Get(18893, Account, "agent-secret"));
                }
                finally
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            var log = Log(installDir);
            var line = "ListenerServer: User '" + Account + "' is not authorized";
            // Splitting on the line gives one more piece than it has occurrences: two lines give
            // three pieces, and three minus one is two.
            Assert.Equal(2, log.Split(new[] { line }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void LogMovesToArchivePastItsMaximumSize()
        {
            var installDir = Path.Combine(Path.GetTempPath(), "BranoZo-" + Guid.NewGuid());
            Directory.CreateDirectory(installDir);
            var logger = Logger.Instance;
            logger.InstallDir = installDir;
            // The limit is small enough that ten short lines pass it, so the log rotates at least
            // once during the loop.
            logger.MaxLogFileSize = 300;
            logger.Init();
            for (var i = 0; i < 10; i++)
            {
                logger.Write("Line {0}", new object[] { i });
            }
            // The first line is expected in the archive file. The live log should start with the
            // rotation marker and end with the last line written.
            Assert.Contains("Line 0", File.ReadAllText(Path.Combine(installDir, "ncServerAgent.dat")));
            var log = File.ReadAllLines(Path.Combine(installDir, "ncServerAgent.log"));
            Assert.EndsWith("-----===== Log rotation ======------", log[0]);
            Assert.EndsWith("Line 9", log[log.Length - 1]);
        }
    }
}

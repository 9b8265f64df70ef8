/*
 * Checks session handling of the DTM host over WCF. The tests check that each registered Client
 * gets its own session id, and that a separately started host process faults registration and logs
 * the cause when its config has no server settings. The last test checks that initializing data
 * acquisition stores a callback in the shared host environment singleton.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using FAService;
using FAService.Configuration;
using FAService.DtmMessageBox;
using Xunit;

namespace Fdt1DtmHost.Tests
{
    public class SessionTests
    {
        [Fact]
        public void RegisterGivesEachClientItsOwnSession()
        {
            using (var first = new Client())
            using (var second = new Client())
            {
                Assert.NotEqual(Guid.Empty, first.SessionId);
                Assert.NotEqual(first.SessionId, second.SessionId);
            }
        }

        [Fact]
        public void RegisterWithoutServerSettingsFaultsAndTheHostLogsIt()
        {
            // CodeBase gives the assembly's build location rather than a shadow copy, and the four
            // ".." steps climb from there to the stub host output.
            string hostDir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(SessionTests).Assembly.CodeBase).LocalPath), "..", "..", "..", "..", "stubs", "Host", "bin");
            string exe = Directory.GetFiles(hostDir, "ProcessPluginHost.exe", SearchOption.AllDirectories)[0];
            // The host is copied into a unique temp folder so that editing its config leaves the
            // shared build output untouched.
            string copy = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(copy);
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(exe)))
            {
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            }
            string config = Path.Combine(copy, "ProcessPluginHost.exe.config");
            // Renaming every occurrence of that entry leaves the host with no server name or port,
            // which produces the log line checked at the end.
            File.WriteAllText(config, File.ReadAllText(config).Replace("BLFramServerHost", "Unused"));

            // The random id is both the host's argument and the address segment used by Open
            // below, so the client reaches only this process.
            string hostId = "nosettings-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(copy, "ProcessPluginHost.exe"), hostId))
            {
                // Standard input is redirected because closing it is how the test makes the host
                // exit.
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process host = Process.Start(start))
            using (var client = new Client(register: false))
            {
                var output = new System.Text.StringBuilder();
                // The handler runs on another thread while SpinUntil reads the buffer, hence the
                // lock on both sides.
                host.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
                host.BeginOutputReadLine();
                // Waiting for "is up" first means the fault below comes from Register itself, not
                // from an endpoint that is not yet listening.
                Assert.True(SpinWait.SpinUntil(() => { lock (output) { return output.ToString().Contains("is up"); } }, 30000));

                int interval = 0;
                var session = client.Open<IFASession>("FASession", hostId);
                Assert.ThrowsAny<FaultException>(() => session.Register(new FAUserInfo { UserName = "tester" }, new FAClientAppInfo { Name = "tests" }, new AdditionalInfo(), ref interval));

                host.StandardInput.Close();
                Assert.True(host.WaitForExit(30000));
                Assert.Contains("Either server name or port number is empty", output.ToString());
            }
        }

        [Fact]
        public void DataAcquisitionInitializeStoresTheClientCallback()
        {
            using (var client = new Client())
            {
                var callbacks = Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks;
                // The callback is null before Initialize, so the second assertion proves that
                // Initialize stored it.
                Assert.Null(callbacks.FADataAcquisitionCallback);
                client.Open<IFADataAcquisition>("FADataAcquisitionServices").Initialize(client.SessionId);
                Assert.NotNull(callbacks.FADataAcquisitionCallback);
            }
        }
    }
}

using System.Linq;
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;

namespace PelteTor.Modules.Tests
{
    [Collection("Device")]
    public class LinkTests
    {
        private readonly Device device;

        public LinkTests(Device device)
        {
            this.device = device;
        }

        [Fact]
        public void StartConnectsAndPollsThePDAList()
        {
            Device.WaitFor(() => device.Module.GetState() == ModuleState.NORMAL, "NORMAL");
            device.Expect("AT+PDASTATUS\r\n");
        }

        [Fact]
        public void LinkStateRaisesAndClearsTheModuleErrors()
        {
            Device.WaitFor(() => device.Module.GetState() == ModuleState.NORMAL && Errors() == "1005/2", "connected errors");
            device.Client.Close();
            Device.WaitFor(() => device.Module.GetState() == ModuleState.ERROR && Errors() == "1005/3", "disconnected errors");
            device.Accept();
            Device.WaitFor(() => device.Module.GetState() == ModuleState.NORMAL && Errors() == "1005/2", "reconnected errors");
            Assert.Equal(2u, Assert.Single(device.Module.GetErrorCfgs()).ErrorId);
        }

        private static string Errors()
        {
            return string.Join(",", ErrorHandler.GetInstance().Status.Select(x => $"{x.Cfg.ModuleId}/{x.Cfg.ErrorId}").OrderBy(x => x));
        }
    }
}

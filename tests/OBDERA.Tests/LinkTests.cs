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
    }
}

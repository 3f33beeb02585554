/*
 * Tests over the live link, all sharing one module and connection through the Device fixture: the
 * status poll after connecting, errors raised and cleared as the link drops and returns, frames
 * reaching signal windows and data values, method values setting wavelengths and a baseline, and
 * the command lines the device receives. Each test uses its own frame values so windows left by
 * another test cannot satisfy its waits, and Expect skips unrelated lines such as status polls.
 */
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
            // Errors() spans every module in the shared ErrorHandler and is sorted; while
            // connected only 1005/2 is raised, after the close only 1005/3.
            Device.WaitFor(() => device.Module.GetState() == ModuleState.NORMAL && Errors() == "1005/2", "connected errors");
            device.Client.Close();
            Device.WaitFor(() => device.Module.GetState() == ModuleState.ERROR && Errors() == "1005/3", "disconnected errors");
            Assert.Equal(DataState.BAD, device.Module.GetData("UV波长1").State);
            // Accept replaces Client, so later tests and Dispose use the new connection.
            device.Accept();
            Device.WaitFor(() => device.Module.GetState() == ModuleState.NORMAL && Errors() == "1005/2", "reconnected errors");
            Assert.Equal(2u, Assert.Single(device.Module.GetErrorCfgs()).ErrorId);
        }

        [Fact]
        public void FramesReachTheirChannelsSignalsAndStateValues()
        {
            // S0 gets 100, 150, 101, 151 and S1 gets 200, 201; the expected windows are the last
            // two values of each, and the malformed "oops" line must not stop later frames.
            device.Send("1,3,2,{1,2,3},{100,200}");
            device.Send("oops");
            device.Send("2,3,1,{1,2,3},{150}");
            device.Send("3,3,2,{1,2,3},{101,201}");
            device.Send("4,3,1,{1,2,3},{151}");
            Device.WaitFor(() => device.HasWindow("S0", 101, 151) && device.HasWindow("S1", 200, 201), "the signal windows");
            var data = device.Module.GetData("UV吸光度1");
            // UV吸光度1 holds S0's last value, 151 in mAu.
            Assert.Equal(("UV吸光度1", 151d, "mAu", DataState.NORMAL), (data.Name, data.Value, data.Unit, data.State));
            Assert.Equal(201, device.Module.GetData("UV吸光度2").Value);
            Assert.Null(device.Module.GetData("unknown"));
        }

        [Fact]
        public void MethodSetsTheWavelengthsAndTheBaseline()
        {
            device.Send("3,3,2,{1,2,3},{300,400}");
            device.Send("4,3,2,{1,2,3},{310,410}");
            Device.WaitFor(() => device.HasWindow("S0", 300, 310) && device.HasWindow("S1", 400, 410), "the raw windows");
            double before = device.Module.GetData("UV波长1").Value;
            // Without 采集波长1 the method is refused and the wavelength is left as it was.
            Assert.False(device.Module.SetMtdValue(Mtd("PDA方法3D", ("波长1", 300), ("自动基线归零", true))));
            Assert.Equal(before, device.Module.GetData("UV波长1").Value);

            Assert.True(device.Module.SetMtdValue(Mtd("PDA方法3D", ("采集波长1", true), ("波长1", 254), ("自动基线归零", true))));
            var data = device.Module.GetData("UV波长1");
            Assert.Equal((254d, "nm"), (data.Value, data.Unit));
            device.Send("5,3,2,{1,2,3},{315,420}");
            device.Send("6,3,2,{1,2,3},{320,430}");
            // With the automatic baseline, later values are relative to the last raw ones, 310 and
            // 410: 315-310=5, 320-310=10, 420-410=10, 430-410=20.
            Device.WaitFor(() => device.HasWindow("S0", 5, 10) && device.HasWindow("S1", 10, 20), "the windows relative to the baseline");

            Assert.True(device.Module.SetMtdValue(Mtd("PDA方法2D", ("采集波长2", true), ("波长2", 280), ("自动基线归零", false))));
            Assert.Equal(254, device.Module.GetData("UV波长1").Value);
            Assert.True(device.Module.SetMtdValue(Mtd("记录数据", ("开关状态", true))));
            // After 记录数据 is switched on, UV波长1 reads 0 and UV波长2 the 2D method's 280.
            Assert.Equal((0d, 280d), (device.Module.GetData("UV波长1").Value, device.Module.GetData("UV波长2").Value));
            device.Send("7,3,2,{1,2,3},{330,440}");
            device.Send("8,3,2,{1,2,3},{331,441}");
            // The 2D method set the baseline off, so the windows are raw again.
            Device.WaitFor(() => device.HasWindow("S0", 330, 331) && device.HasWindow("S1", 440, 441), "the raw windows again");
        }

        [Fact]
        public void DeviceCommandsReachTheDevice()
        {
            var items = device.Module.PluginBind.PluginMtdItems;
            Assert.True(device.Module.PDA2DMETHODSEND(items[0], Mtd("PDA方法2D", ("采样速率", 20), ("波长1", 254), ("分离度1", 4), ("数据模式1", 0))));
            Assert.True(device.Module.PDA3DMETHODSEND(items[1], Mtd("PDA方法3D", ("灯控制", 1), ("曝光时间", 10))));
            device.Module.PDALAMPCTRL(true);
            device.Module.PDALAMPCTRL(false);
            device.Module.PDABASELINEZERO();
            // Lines are expected in call order; the 2D line puts 采样速率 first and the other three
            // values in braces.
            device.Expect("AT+PDA2DMETHODSEND=20,{254,4,0}\r\n");
            device.Expect("AT+PDA3DMETHODSEND=1,10\r\n");
            device.Expect("AT+PDALAMPCTRL=on\r\n");
            device.Expect("AT+PDALAMPCTRL=off\r\n");
            device.Expect("AT+PDABASELINEZERO\r\n");
        }

        private static MtdValue Mtd(string name, params (string Name, object Value)[] values)
        {
            return new MtdValue { Name = name, Params = values.Select(x => new MtdValue.ParamValue { Name = x.Name, Value = x.Value }).ToList() };
        }

        private static string Errors()
        {
            return string.Join(",", ErrorHandler.GetInstance().Status.Select(x => $"{x.Cfg.ModuleId}/{x.Cfg.ErrorId}").OrderBy(x => x));
        }
    }
}

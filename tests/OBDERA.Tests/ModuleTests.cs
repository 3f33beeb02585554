/*
 * Tests that need no live link: Init failures, method items and view bindings, device views and
 * data groups, and PDAHelp's frame building, checksums and conversions. Initialized inits a fresh
 * module from a port-1 config without calling Run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PelteTor.Modules.OBDERAModule;
using Xunit;

namespace PelteTor.Modules.Tests
{
    public class ModuleTests
    {
        private static OBDERA Initialized()
        {
            var module = new OBDERA();
            string path = Device.WriteConfig(1);
            Assert.True(module.Init(path, path));
            return module;
        }

        [Fact]
        public void InitFailsOnAMissingOrUnreadableConfig()
        {
            // A missing file and an unclosed document with a non-numeric Port both make Init
            // return false.
            Assert.False(new OBDERA().Init("missing.xml", "missing.xml"));
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<PDACfg><Port>x</Port>");
            Assert.False(new OBDERA().Init(path, path));
        }

        [Fact]
        public void MethodItemsAndViewBindTheirVisibleParams()
        {
            var module = Initialized();
            var items = module.PluginBind.PluginMtdItems;
            // Adds a bool parameter to the 3D item and hides its first one, 灯控制; only visible
            // parameters are listed, 30 for 2D and 11 for 3D, and their 41 bindings each carry the
            // parameter's CtrlName.
            items[1].Params.Add(new PluginBind.PluginParamDef { Name = "开关", Type = "bool", Sub = 11 });
            items[1].Params[0].Visible = false;

            var mtdItems = module.GetMtdItems();
            Assert.Equal(new[] { "PDA方法2D", "PDA方法3D" }, mtdItems.Select(x => x.Name));
            Assert.Equal(new[] { 30, 11 }, mtdItems.Select(x => x.Params.Count));
            Assert.DoesNotContain(mtdItems[1].Params, x => x.Name == "灯控制");

            var binds = module.GetMtdView().BindList;
            Assert.Equal(41, binds.Count);
            Assert.All(binds, x => Assert.Equal(items.First(y => y.Name == x.name).Params.First(y => y.Name == x.subname).CtrlName, x.ctrlname));
            // Only the bool parameter binds to Checked; every other binding uses Text.
            Assert.Equal(new[] { "开关" }, binds.Where(x => x.element == "Checked").Select(x => x.subname));
            Assert.All(binds.Where(x => x.subname != "开关"), x => Assert.Equal("Text", x.element));
        }

        [Fact]
        public void DeviceViewsAndDataGroups()
        {
            var module = Initialized();
            var item = Assert.Single(module.GetDeviceViewCfg().ViewList);
            var expected = Assert.Single(module.GetDeviceView().ViewList);
            Assert.Equal((expected.name, expected.mString), (item.name, item.mString));
            Assert.Equal(new[] { "PDA" }, module.GetDataGroups());
        }

        [Fact]
        public void CreatedFramePassesTheChecksumsUntilChanged()
        {
            string frame = PDAHelp.Create(1, 2, 3, "254");
            // The value sits right-aligned in six characters after the fixed prefix; changing 254
            // to 255 must break both checks.
            Assert.Equal("!1203   254", frame.Substring(0, 11));
            Assert.True(PDAHelp.VerifyCheck(frame));
            Assert.True(PDAHelp.VerifyChecksum(Encoding.ASCII.GetBytes(frame)));
            string changed = frame.Replace("254", "255");
            Assert.False(PDAHelp.VerifyCheck(changed));
            Assert.False(PDAHelp.VerifyChecksum(Encoding.ASCII.GetBytes(changed)));
        }

        [Fact]
        public void ConversionsFillTheStateOrFail()
        {
            // Six hex digits read as a signed count: FFFFFF is -1 and gives -0.001, 000001 gives
            // 0.001.
            Assert.Equal((-0.001, 0.001), (PDAHelp.ConvertComplementToMicroAU("FFFFFF"), PDAHelp.ConvertComplementToMicroAU("000001")));
            var state = new Dictionary<string, double>();
            Assert.True(PDAHelp.ConvertToUVStatus(state, "010254"));
            // With "0", "254280" sets UV波长2 to 254 and UV波长1 to 280; with "1", "000300" reports
            // only UV波长3, set to 300.
            Assert.True(PDAHelp.ConvertToWaveLength(state, "0", "254280", out var first));
            Assert.True(PDAHelp.ConvertToWaveLength(state, "1", "000300", out var second));
            Assert.Equal(new[] { "UV波长2", "UV波长1", "UV波长3" }, first.Concat(second));
            Assert.Equal(new[] { 1d, 254, 254, 280, 300 }, new[] { "UV灯状态", "UV当前波长", "UV波长2", "UV波长1", "UV波长3" }.Select(x => state[x]));
            // Two-character inputs make both conversions return false.
            Assert.False(PDAHelp.ConvertToUVStatus(state, "01"));
            Assert.False(PDAHelp.ConvertToWaveLength(state, "0", "25", out _));
        }
    }
}

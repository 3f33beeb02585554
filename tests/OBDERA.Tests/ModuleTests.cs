using Xunit;

namespace PelteTor.Modules.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void InitFailsOnAMissingOrUnreadableConfig()
        {
            Assert.False(new OBDERA().Init("missing.xml", "missing.xml"));
            string path = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(path, "<PDACfg><Port>x</Port>");
            Assert.False(new OBDERA().Init(path, path));
        }
    }
}

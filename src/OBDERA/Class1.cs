using PelteTor.DataDef;

namespace PelteTor.Modules
{
    class Class1
    {
        public static void Main(string[] args)
        {
            OBDERA pump = new OBDERA();
            pump.Init("text.xml", "text.xml");
            pump.Run(); 
            while (true)
            {
              
            }

        }

    }
}

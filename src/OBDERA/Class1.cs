/*
 * Initialises OBDERA with text.xml as both configs, runs it, then spins forever so the process
 * stays alive.
 */
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    class Class1
    {
        public static void Main(string[] args)
        {
            OBDERA module = new OBDERA();
            module.Init("text.xml", "text.xml");
            module.Run(); 
            while (true)
            {
              
            }

        }

    }
}

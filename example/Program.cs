// Does the PelteTor host's part for the OBDERA module: loads it, prints its signals and passes on host calls typed one a line.
using System;
using System.Linq;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace PelteTor.Example
{
    /// <summary>
    /// Console host for one OBDERA module; the config path is the first command-line argument and
    /// is passed as both Init arguments.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var module = new OBDERA();
            if (!module.Init(args[0], args[0]))
            {
                Console.WriteLine($"Init failed: {args[0]}");
                return 1;
            }
            // Every signal prints its name and its Datas joined by commas each time it fires, e.g.
            // "S0: 101,151".
            module.Signals.ForEach(s => s.SignalReceived += x => Console.WriteLine($"{x.SignalName}: {string.Join(",", x.Datas)}"));
            module.Run();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are dropped, so repeated spaces don't shift the words; a blank
                // line gives no words, FirstOrDefault yields null and the help text is printed.
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string argument = words.ElementAtOrDefault(1);
                // Built for every line whether or not the command uses it; words from the third on
                // become parameters, e.g. "mtd 记录数据 开关状态=true" gives Name 记录数据 with one bool
                // parameter.
                var value = new MtdValue { Name = argument, Params = words.Skip(2).Select(Param).ToList() };
                var item = module.PluginBind.PluginMtdItems.FirstOrDefault(x => x.Name == argument);
                // A case whose when-guard fails, such as "lamp dim", "data" without a key or
                // "send" with an unknown item name, falls to default.
                switch (words.FirstOrDefault())
                {
                    case "items":
                        module.GetMtdItems().ForEach(x => Console.WriteLine($"{x.Name}: {string.Join(" ", x.Params.Select(p => p.Name))}"));
                        break;
                    case "view":
                        module.GetMtdView().BindList.ForEach(x => Console.WriteLine($"{x.name} {x.subname} {x.ctrlname} {x.element}"));
                        module.GetDeviceView().ViewList.Concat(module.GetDeviceViewCfg().ViewList).ToList().ForEach(x => Console.WriteLine($"{x.name} {x.mString}"));
                        Console.WriteLine(string.Join(",", module.GetDataGroups()));
                        break;
                    case "state":
                        Console.WriteLine($"{module.GetName()} {module.GetVersion()} {module.GetState()} errors: {string.Join(" ", ErrorHandler.GetInstance().Status.Select(x => $"{x.Cfg.ModuleId}/{x.Cfg.ErrorId}"))}");
                        break;
                    case "data" when argument != null:
                        var data = module.GetData(argument);
                        Console.WriteLine(data == null ? $"unknown key {argument}" : $"{data.Name} {data.Value} {data.Unit} {data.State}");
                        break;
                    case "lamp" when argument == "on" || argument == "off":
                        module.PDALAMPCTRL(argument == "on");
                        break;
                    case "zero":
                        module.PDABASELINEZERO();
                        break;
                    case "send" when item != null:
                        // Only the exact name PDA方法2D takes the 2D call; any other matched item
                        // goes to the 3D call, and the returned bool is printed.
                        Console.WriteLine(item.Name == "PDA方法2D" ? module.PDA2DMETHODSEND(item, value) : module.PDA3DMETHODSEND(item, value));
                        break;
                    case "mtd" when argument != null:
                        Console.WriteLine(module.SetMtdValue(value));
                        break;
                    default:
                        Console.WriteLine("commands: items | view | state | data KEY | lamp on|off | zero | send PDA方法2D|PDA方法3D name=value ... | mtd NAME name=value ...");
                        break;
                }
            }
            // Environment.Exit ends the process at end of input even if other threads are still
            // running, so the return below is not reached.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// name=value, the value as a number, a bool or else text
        /// </summary>
        private static MtdValue.ParamValue Param(string pair)
        {
            // Splitting into at most two parts keeps any later '=' in the value, e.g. "a=b=c"
            // gives name a and text "b=c".
            var parts = pair.Split('=', 2);
            string text = parts.ElementAtOrDefault(1) ?? "";
            // Number is tried before bool, so "20" becomes the double 20, "true" a bool and
            // "254nm" stays text; the number parse follows the current culture.
            object value = double.TryParse(text, out double number) ? number : bool.TryParse(text, out bool flag) ? flag : text;
            return new MtdValue.ParamValue { Name = parts[0], Value = value };
        }
    }
}

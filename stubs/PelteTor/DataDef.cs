// Stands in for the PelteTor framework's data definitions: the module interfaces the host calls and the types they pass.
using System.Collections.Generic;

namespace PelteTor.DataDef
{
    public enum ModuleState { NORMAL, ERROR, RUN }

    public enum RUNState { STOP, RUN }

    public enum DataState { NORMAL, BAD }

    public delegate void SignalDataFunc(ISignalSource source);

    public static class ModuleDef
    {
        public delegate void DataChangedFunc(IModule module, string key);

        public delegate void ModuleStateFunc(IModule module, ModuleState state);
    }

    public interface ISysCtrl
    {
    }

    public interface IModule
    {
        ISysCtrl SysCtrl { get; set; }
        IModule Parent { get; set; }
        string SN { get; set; }
        event ModuleDef.DataChangedFunc DataChanged;
        event ModuleDef.ModuleStateFunc StateChanged;
        void Run();
        string GetName();
        string GetVersion();
        ModuleState GetState();
        void SetRunState(RUNState state);
        void SetModules(List<IModule> modules);
        DataStruct GetData(string key);
        List<IModule> GetChildren();
        bool SetDataRange(string key, double Min, double Max);
        List<MtdItem> GetMtdItems();
        bool SetMtdValue(MtdValue value);
        List<ErrorCfg> GetErrorCfgs();
    }

    public interface ISignalSource : IModule
    {
        string SignalName { get; }
        long IntervalTime { get; }
        long BeginTime { get; }
        List<double> Datas { get; }
        event SignalDataFunc SignalReceived;
        SignalCfg GetSignalCfg();
    }

    public interface ISignalSources
    {
        List<ISignalSource> Signals { get; set; }
    }

    public class DataStruct
    {
        public string Name { get; set; }
        public double Value { get; set; }
        public DataState State { get; set; }
        public string Unit { get; set; }
    }

    public class MtdItem
    {
        public string Name { get; set; }
        public List<ParamDef> Params { get; set; } = new List<ParamDef>();

        public class ParamDef
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string Unit { get; set; }
            public double Defvalue { get; set; }
            public double MinValue { get; set; }
            public double MaxValue { get; set; }
        }
    }

    public class MtdValue
    {
        public string Name { get; set; }
        public List<ParamValue> Params { get; set; } = new List<ParamValue>();

        public class ParamValue
        {
            public string Name { get; set; }
            public object Value { get; set; }
        }
    }

    public class ErrorCfg
    {
        public uint ModuleId { get; set; }
        public uint ErrorId { get; set; }
    }

    public class ViewState
    {
        public List<ViewItem> ViewList { get; set; } = new List<ViewItem>();
        public List<ViewItem> BindList { get; set; } = new List<ViewItem>();
    }

    public class ViewItem
    {
        public string name { get; set; }
        public string mString { get; set; }
        public string subname { get; set; }
        public string ctrlname { get; set; }
        public string element { get; set; }
    }

    public class SignalCfg
    {
    }

    public class ClientCmd
    {
    }
}

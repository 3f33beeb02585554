/*
 * Wraps a PDA detector connection as a module. Init builds the fixed StateValue table, the two
 * method definitions, and one running SignalSource per configured signal; Run then starts the PDA
 * loop and a polling task on the thread pool. The polling task drains frames from the PDA's
 * CommandQueue, feeds each channel value to its SignalSource and mirrors it into StateValue, which
 * GetData reads back with a unit and a quality flag. Method values go the other way: the
 * METHODSEND builders turn them into AT command strings, which are queued on pDA.send along with
 * the lamp and baseline commands. Init must run before anything else, since it creates pDA,
 * PluginBind and StateValue.
 */
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules.OBDERAModule;
namespace PelteTor.Modules
{
    public class OBDERA : IModule, ISignalSources
    {
        /// <summary>
        /// Created in Init, so GetState, GetErrorCfgs, Run and the command senders need Init to
        /// have run first.
        /// </summary>
        private PDA pDA;
        /// <summary>
        /// Live readings by name, rebuilt with zero values on each Init; UpData writes absorbance
        /// here and SetPluginMtdItems writes the wavelengths.
        /// </summary>
        public Dictionary<string, double> StateValue;
        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;
        #region 获取数据信息
        /// <summary>
        /// 获取模块下所有子模块
        /// </summary>
        public List<IModule> GetChildren()
        {
            return null;
        }
        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="key">数据索引</param>
        /// <returns></returns>
        public DataStruct GetData(string key)
        {
            // Only keys already present are served; an unknown key returns null rather than
            // throwing.
            if (StateValue.TryGetValue(key, out double Value))
            {
                // Quality follows the PDA connection alone: while disconnected every value is
                // reported BAD, even one written while still connected.
                DataStruct dataStruct = new DataStruct()
                {
                    Name = key,
                    Value = Value,
                    State = GetState() == ModuleState.NORMAL ? DataState.NORMAL : DataState.BAD,

                };
                // The unit is picked by substring, so UV当前波长 and UV波长1 get nm, the UV吸光度 keys get
                // mAu, and UV灯状态 gets no unit.
                if (key.Contains("波长"))
                {
                    dataStruct.Unit = "nm";
                }
                else if (key.Contains("吸光度"))
                {
                    dataStruct.Unit = "mAu";
                }
                return dataStruct;
            }
            else { return null; }
        }
        /// <summary>
        /// 获取错误码
        /// </summary>
        /// <returns></returns>
        public List<ErrorCfg> GetErrorCfgs()
        {
            // Comes from the config that PDA.LoadCfg read during Init.
            return pDA.pDACfg.ErrorList;
        }
        /// <summary>
        /// 获取方法集
        /// </summary>
        /// <returns></returns>
        public List<MtdItem> GetMtdItems()
        {
            // Any failure inside PluginBind is logged and reported to the caller as null.
            try
            {
                    return PluginBind.GetMtdItems();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }
        /// <summary>
        /// 获取模块名
        /// </summary>
        /// <returns></returns>
        public string GetName()
        {
            return "APUSUV";
        }
        /// <summary>
        /// 获取模块状态
        /// </summary>
        /// <returns></returns>
        public ModuleState GetState()
        {
            // Connection state alone decides NORMAL versus ERROR; no other device condition is
            // checked here.
            if (pDA.IsConnected)
            {
                return ModuleState.NORMAL;
            }
            else
            {
                return ModuleState.ERROR;
            }
        }
        /// <summary>
        /// 获取版本号
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            return "V230306001";
        }
        #endregion
        #region 模块输入输出
        public List<ISignalSource> Signals { get; set; } = new List<ISignalSource>();
        public PluginBind PluginBind { get; set; }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <param name="sysCfg"></param>
        /// <param name="usrCfg"></param>
        /// <returns></returns>
        public bool Init(string sysCfg, string usrCfg)
        {
            try
            {
                // Replaced with an empty list so only the sources created in this call are exposed
                // through Signals.
                Signals = new List<ISignalSource>();
                // GetData reads this key set. UpData can add more UV吸光度N keys, because the
                // dictionary indexer inserts missing keys; for example, a ChannelID of 3 adds
                // UV吸光度4.
                StateValue = new Dictionary<string, double>
                {
                    { "UV灯状态", 0},
                    { "UV当前波长", 0 },
                    { "UV波长1", 0 },
                    { "UV波长2", 0 },
                    { "UV波长3", 0 },
                    { "UV吸光度1", 0 },
                    { "UV吸光度2", 0 },
                    { "UV吸光度3", 0 },
                };

                pDA = new PDA();
                PluginBind = new PluginBind();
                // The 2D definition lays out params by Sub index: Sub 0 is 采样速率, Subs 1 to 8 each
                // hold a 波长, 分离度 and 数据模式 triple, and Subs 9 to 13 hold the analog output
                // settings. PDA2DMETHODSEND relies on this numbering.
                PluginBind.PluginMtdItem pluginMtdItem0 = new PluginBind.PluginMtdItem();
                pluginMtdItem0.Name = "PDA方法2D";
                //全局参数设置
                pluginMtdItem0.Params.Add(new PluginBind.PluginParamDef { Name = "采样速率", Defvalue = 20, Type = "double", Sub = 0, Unit = "Hz" });
                for (int i = 0; i < 8; i++)
                {
                    pluginMtdItem0.Params.Add(new PluginBind.PluginParamDef { Name = $"波长{i + 1}", MinValue = 190, MaxValue = 800, Type = "double", Sub = i + 1, Unit = "nm" });
                    pluginMtdItem0.Params.Add(new PluginBind.PluginParamDef { Name = $"分离度{i + 1}", MinValue = 1.2, MaxValue = 12, Type = "double", Sub = i + 1, Unit = "nm" });
                    pluginMtdItem0.Params.Add(new PluginBind.PluginParamDef { Name = $"数据模式{i + 1}", Defvalue = 0, Type = "int", Sub = i + 1 });
                }
                pluginMtdItem0.Params.Add(new PluginBind.PluginParamDef { Name = "模拟输出通道", Type = "int", Sub = 9 });
                pluginMtdItem0.Params.Add(new PluginBind.PluginParamDef { Name = "全范围", Type = "double", Sub = 10, Defvalue = 2d, Unit = "单位" });
                pluginMtdItem0.Params.Add(new PluginBind.PluginParamDef { Name = "全范围比率", Type = "double", Sub = 11, Defvalue = 100 });
                pluginMtdItem0.Params.Add(new PluginBind.PluginParamDef { Name = "全范围电压", Type = "double", Sub = 12, Defvalue = 2000, Unit = "mV" });
                pluginMtdItem0.Params.Add(new PluginBind.PluginParamDef { Name = "电压偏移", Type = "double", Sub = 13, Defvalue = 0, Unit = "mV" });

                // The 3D definition has exactly one param per Sub from 0 to 10, matching the
                // eleven slots PDA3DMETHODSEND walks.
                PluginBind.PluginMtdItem pluginMtdItem1 = new PluginBind.PluginMtdItem();
                pluginMtdItem1.Name = "PDA方法3D";
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "灯控制", Type = "int", Sub = 0 });
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "曝光时间", Type = "double", Sub = 1, MinValue = 0,MaxValue=80,Unit="s" });
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "过滤时间常数", Type = "double", Sub = 2, MinValue = 1, MaxValue = 11 });
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "是否启用3D数据", Type = "int", Sub = 3 });
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "波长范围最小值", Type = "double", Sub = 4, MaxValue = 800, MinValue = 10, Unit = "nm" });
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "波长范围最大值", Type = "double", Sub = 5, MaxValue = 800, MinValue = 10, Unit = "nm" });
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "3D数据分离度", Type = "double", Sub = 6, MinValue = 1.2, MaxValue = 12 });
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "是否启用差值二阶过滤器", Type = "int", Sub = 7 });
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "插入656nm线区域", Type = "int", Sub = 8 });
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "是否使用210nm的滤光片", Type = "int", Sub = 9 });
                pluginMtdItem1.Params.Add(new PluginBind.PluginParamDef { Name = "负吸光度边距", Type = "double", Sub = 10, Defvalue = 0d });
                // Definitions are registered before the config is loaded, so they exist even when
                // LoadCfg fails and Init returns false.
                PluginBind.PluginMtdItems.Add(pluginMtdItem0);
                PluginBind.PluginMtdItems.Add(pluginMtdItem1);
                if (pDA.LoadCfg(sysCfg, usrCfg))
                {
                   
                    // Each configured signal gets its own SignalSource. It is started immediately
                    // and added both to Signals and to signalSources, which UpData and the
                    // baseline switch iterate.
                    pDA.pDACfg.SignalSourceCfgList.ForEach(x =>
                    {
                        SignalSource signalSource = new SignalSource();
                        signalSource.Init(x);
                        signalSource.Run();
                        signalSources.Add(signalSource);
                        Signals.Add(signalSource);
                    });
                    return true;
                }
            }
            catch (Exception e)
            {
                // Reached on any exception during setup; the caller only sees the false below.
                Log.Error(e);
            }
            return false;
        }

        /// <summary>
        /// Both loops run on the thread pool and are not awaited, so Run returns at once and
        /// neither task can be stopped from here.
        /// </summary>
        public void Run()
        {
            Task.Run(() =>
            {
                pDA.Run();
            });
            Task.Run(UpData);
        }
        /// <summary>
        /// Polls without end: each pass drains every frame queued so far, then yields for about a
        /// millisecond before checking again.
        /// </summary>
        private async Task UpData()
        {
            while (true)
            {
                while(pDA.CommandQueue.TryDequeue(out PDADataFrame dataFrame))
                {
                    // A source is fed only when its ChannelID indexes into the frame's Data_2D
                    // list. For example, with three values, channels 0 to 2 receive data and a
                    // source on channel 3 is skipped for that frame.
                    signalSources.FindAll(s => s.SignalProcessorCfg.ChannelID < dataFrame.Data_2D.Count).ForEach(s =>
                    {
                        double value = dataFrame.Data_2D[s.SignalProcessorCfg.ChannelID];
                        s.AddValue(value);
                        // ChannelID is zero-based while the state keys are one-based, so channel 0
                        // writes UV吸光度1.
                        StateValue[$"UV吸光度{s.SignalProcessorCfg.ChannelID + 1}"] = value;
                    });
                }
                await Task.Delay(1);
            }
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public void SetModules(List<IModule> modules)
        {

        }

     
        #endregion
        /// <summary>
        /// Builds AT+PDA3DMETHODSEND= followed by comma-separated values in Sub order 0 to 10, then
        /// queues it; true only means it was queued. A Sub contributes only when exactly one
        /// supplied value matches its param name; a missing or duplicated value drops that slot and
        /// shifts later values left. For example, values 1, 20 and 5 for Subs 0 to 2 and nothing
        /// else give AT+PDA3DMETHODSEND=1,20,5.
        /// </summary>
        public bool PDA3DMETHODSEND(PluginBind.PluginMtdItem pluginMtdItem, MtdValue value)
        {
            try
            {
               string cmd = "AT+PDA3DMETHODSEND=";
                for (int i = 0; i < 11; i++)
                {
                    var pluginParams = pluginMtdItem.Params.FindAll(x => x.Sub == i);
                    if (pluginParams.Count>0)
                    {
                        var paramValues = value.Params.FindAll(x =>
                        {
                            return pluginParams.Any(y => y.Name == x.Name);
                        });
                        if (paramValues.Count == 1)
                        {
                            cmd += $"{paramValues[0].Value},";
                        }
                    }
                }
                // Removes the comma left after the last value; with no matches the command ends at
                // the equals sign.
                cmd = cmd.TrimEnd(',');
                pDA.send.Enqueue(cmd);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
     
        /// <summary>
        /// Same scheme over Subs 0 to 13, except that each wavelength Sub from 1 to 8 carries three
        /// params, which are sent as a braced triple.
        /// </summary>
        public bool PDA2DMETHODSEND(PluginBind.PluginMtdItem pluginMtdItem, MtdValue value)
        {
            try
            {
                string cmd = "AT+PDA2DMETHODSEND=";
                for (int i = 0; i < 14; i++)
                {
                    var pluginParams = pluginMtdItem.Params.FindAll(x => x.Sub == i);
                    if (pluginParams.Count > 0)
                    {
                        var paramValues = value.Params.FindAll(x =>
                        {
                            return pluginParams.Any(y => y.Name == x.Name);
                        });
                        // If only one of a triple's three values is supplied, it is appended bare
                        // by this branch; if two are supplied, the slot is dropped.
                        if (paramValues.Count == 1)
                        {
                            cmd += $"{paramValues[0].Value},";
                        }
                        else if (paramValues.Count == 3)
                        {
                            var value1 = paramValues.SingleOrDefault(x => x.Name.StartsWith("波长"));
                            var value2 = paramValues.SingleOrDefault(x => x.Name.StartsWith("分离度"));
                            var value3 = paramValues.SingleOrDefault(x => x.Name.StartsWith("数据模式"));
                            cmd += $"{{{value1.Value},{value2.Value},{value3.Value}}},";

                        }
                    }
                }
                cmd = cmd.TrimEnd(',');
                pDA.send.Enqueue(cmd);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        /// <summary>
        /// Dispatches on the method name. The 2D method is only cloned into mtdValue for later; a
        /// 记录数据 call with its 开关状态 switch on applies that stored copy; any other name is applied at
        /// once through SetPluginMtdItems.
        /// </summary>
        public bool SetMtdValue(MtdValue value)
        {
          
            try
            {
                if (value.Name== "PDA方法2D")
                {

                    mtdValue = mConfig.Clone<MtdValue>(value);
                }
                else if(value.Name=="记录数据")
                {
                    // A missing 开关状态 param, or no stored 2D method, makes this throw, which the
                    // catch turns into false; a switch that is off just returns true.
                    if(Convert.ToBoolean(value.Params.FirstOrDefault(x=>x.Name=="开关状态").Value))
                    {
                        return SetPluginMtdItems(mtdValue);
                    }
                }
                else
                {
                    return SetPluginMtdItems(value);
                }
                return true;
               
             
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        /// <summary>
        /// Last 2D method value received, kept until a 记录数据 switch-on applies it; null until then.
        /// </summary>
        private MtdValue mtdValue;
        /// <summary>
        /// Applies a method value locally: it finds the definition with the same name, validates
        /// the wavelengths, stores them in StateValue and sets the baseline mode. No command is
        /// queued to the PDA, and false is returned when no definition has that name.
        /// </summary>
        private bool SetPluginMtdItems(MtdValue value)
        {
            var pluginMtdItem = PluginBind.PluginMtdItems.FirstOrDefault(x => x.Name == value.Name);
            if (pluginMtdItem != null)
            {
                //检查波长并设置
                var use1 = value.Params.FirstOrDefault(x => x.Name == "采集波长1");
                // A wavelength counts only when its 采集波长N flag converts to true and a 波长N value
                // exists; otherwise it stays 0.
                int waveLength1 = 0;
                if (use1 != null && Convert.ToBoolean(use1.Value))
                {
                    var paramValue = value.Params.FirstOrDefault(x => x.Name == "波长1");
                    if (paramValue != null)
                    {
                        waveLength1 = Convert.ToInt32(paramValue.Value);
                    }
                }
                var use2 = value.Params.FirstOrDefault(x => x.Name == "采集波长2");
                int waveLength2 = 0;
                if (use2 != null && Convert.ToBoolean(use2.Value))
                {
                    var paramValue = value.Params.FirstOrDefault(x => x.Name == "波长2");
                    if (paramValue != null)
                    {
                        waveLength2 = Convert.ToInt32(paramValue.Value);
                    }
                }
                // Rejects the value when wavelength 1 is below 190 and wavelength 2 is unused. For
                // example, 1 off with 2 at 254 passes, while 1 at 150 with 2 off fails; on failure
                // StateValue keeps its old wavelengths.
                if (waveLength1 < 190 && waveLength2 == 0)
                {
                    Log.Warn("波长设置失败!");
                    return false;
                }
                var use3 = value.Params.FirstOrDefault(x => x.Name == "采集波长3");
                int waveLength3 = 0;
                if (use3 != null && Convert.ToBoolean(use3.Value))
                {
                    var paramValue = value.Params.FirstOrDefault(x => x.Name == "波长3");
                    if (paramValue != null)
                    {
                        waveLength3 = Convert.ToInt32(paramValue.Value);
                    }
                }
                // Written only after validation passes; disabled wavelengths are stored as 0.
                StateValue["UV波长1"] = waveLength1;
                StateValue["UV波长2"] = waveLength2;
                StateValue["UV波长3"] = waveLength3;
              
                // The baseline switch is optional; without this param the sources keep their
                // current baseline mode.
                var bLine = value.Params.FirstOrDefault(x => x.Name == "自动基线归零");
                if (bLine != null)
                {
                    SetSignalSourceBaseLine(Convert.ToBoolean(bLine.Value));
                }
                return true;


            }
            return false;
        }

        /// <summary>
        /// Only queues the lamp command; the PDA loop sends it later, so no result is available
        /// here.
        /// </summary>
        public void PDALAMPCTRL(bool value)
        {
            if (value)
            {
                pDA.send.Enqueue("AT+PDALAMPCTRL=on");
            }
            else
            {
                pDA.send.Enqueue("AT+PDALAMPCTRL=off");
            }
        }

        /// <summary>
        /// Queues the device-side baseline zero; the local SignalSource baseline mode is set
        /// separately through SetSignalSourceBaseLine.
        /// </summary>
        public void PDABASELINEZERO()
        {
            pDA.send.Enqueue("AT+PDABASELINEZERO");
        }

        /// <summary>
        /// Holds the same sources as Signals but typed as SignalSource, so UpData can read
        /// ChannelID and push values.
        /// </summary>
        private List<SignalSource> signalSources = new List<SignalSource>();

        public void SetSignalSourceBaseLine(bool value)
        {
            signalSources.ForEach(s =>
            {
                s.SetBaseLine(value);
            });
        }
        #region 界面定义分离

        /// <summary>
        /// Fixed device view pointing at the plugin's JSON layout, returned as-is by GetDeviceView.
        /// </summary>
        private ViewState _deviceView = new ViewState
        {
            ViewList = new List<ViewItem>
            {
               new ViewItem{name="UV", mString="/Plugins/PluginOBDERA/pda.vsdu.json" },
            }
        };
        /// <summary>
        /// Reads the view configuration from the plugin folder under the application root on every
        /// call.
        /// </summary>
        public ViewState GetDeviceViewCfg() => mConfig.XmlRead<ViewState>($"{mConfig.GetRootPath()}/Plugins/PluginOBDERA/ViewSysStruct.xml", true);
        public ViewState GetDeviceView() => _deviceView;
        /// <summary>
        /// Method views come from PluginBind, so Init must have created it first.
        /// </summary>
        public ViewState GetMtdView() => PluginBind.GetMtdView();
        public List<string> GetDataGroups() => new List<string> { "PDA" };
        public void SetRunState(RUNState state)
        {

        }

        #endregion
    }
}

/*
 * Buffers incoming signal values and releases them in fixed-size batches through SignalReceived.
 * Producers call AddValue, which subtracts the current baseline and queues the result. Run starts
 * RefreshSignal on the thread pool, which moves queued values into dataList, advances beginTime
 * per sample and raises the event once a batch is complete. Init must supply SignalProcessorCfg
 * before Run or before any property that reads it is used. Many IModule members return fixed or
 * empty results.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using PelteTor.DataDef;
using PelteTor.Modules;
using PelteTor.Logger;
using System;

namespace PelteTor.Modules
{
    public class SignalSource : ISignalSource
    {
        public string SignalName => SignalProcessorCfg.SignalName;
        public long IntervalTime => SignalProcessorCfg.IntervalTime;
        public long BeginTime => beginTime;
        public List<double> Datas => dataList;
        public event SignalDataFunc SignalReceived;

        public SignalCfg GetSignalCfg()
        {
            return SignalProcessorCfg.SignalCfg;
        }

        private List<double> dataList = new List<double>();
        /// <summary>
        /// Offset that AddValue subtracts. A change affects only values added afterwards, and
        /// values already queued keep the old offset.
        /// </summary>
        public double baseline;
        /// <summary>
        /// AddValue bounds it at about 1001 entries by dropping the oldest. Only RefreshSignal
        /// consumes it.
        /// </summary>
        private ConcurrentQueue<double> concurrentQueue = new ConcurrentQueue<double>();

        /// <summary>
        /// Last raw value passed to AddValue, before the baseline is subtracted. SetBaseLine copies
        /// it.
        /// </summary>
        private double SignalValue { get; set; }
        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;
        public SignalProcessorCfg SignalProcessorCfg { get; set; }







        private long beginTime { get; set; }



        public void SetBaseLine(bool value)
        {
            // true takes the latest raw value as the new zero, but only once RefreshSignal has put
            // data into Datas; until then the old baseline stays. false resets it to 0.
            if (value == true)
            {
                if (Datas.Count > 0)
                {
                    baseline = SignalValue;
                }
            }
            else
            {
                baseline = 0.0;
            }
        }

        public void AddValue(double value)
        {
            SignalValue = value;

            // Once more than 1000 values are waiting, the oldest is dropped before enqueueing, so
            // a slow consumer loses the earliest samples.
            if (concurrentQueue.Count > 1000)
            {
                concurrentQueue.TryDequeue(out _);
            }
            concurrentQueue.Enqueue(value - baseline);
        }



        /// <summary>
        /// 刷新数据
        /// </summary>
        /// <returns></returns>
        private async Task RefreshSignal()
        {
            TimeSpan delayTime = TimeSpan.FromSeconds(SignalProcessorCfg.RefreshInterval);
            // Batch size: with the default IntervalTime of 50 this is 1000 / 50 = 20 samples per
            // SignalReceived. An IntervalTime of 0 throws a divide-by-zero inside this task.
            int controlCont = (int)(1000 / SignalProcessorCfg.IntervalTime);
            int count = 0;

            while (true)
            {
                if (concurrentQueue.TryDequeue(out double value))
                {
                    // dataList is also exposed as Datas, so the lock serialises appending,
                    // trimming and the handlers that run inside it.
                    lock (dataList)
                    {
                        // beginTime grows by IntervalTime per sample, so after n samples it equals
                        // n × IntervalTime.
                        beginTime += SignalProcessorCfg.IntervalTime;
                        dataList.Add(value);

                        if (++count >= controlCont && SignalReceived != null)
                        {
                            count = 0;
                            // Trims Datas to the newest controlCont values, for example the last
                            // 20, before handlers see it.
                            dataList.RemoveRange(0, dataList.Count - controlCont);
                            SignalReceived(this);
                        }
                    }
                }
                else
                {
                    // When the queue is empty, waits RefreshInterval seconds (1 by default) before
                    // checking again.
                    await Task.Delay(delayTime);
                }

            }
        }

        /// <summary>
        /// 初始化数据项
        /// </summary>
        /// <returns></returns>
        public bool Init(SignalProcessorCfg signalProcessorCfg)
        {
            try
            {
                SignalProcessorCfg = signalProcessorCfg;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        public void Run()
        {
            // The loop never exits, and each call to Run starts another consumer on the same
            // queue.
            Task.Run(RefreshSignal);
        }

        public string GetName()
        {
            return SignalProcessorCfg.ModuleName;
        }

        public string GetVersion()
        {
            return "V20240105";
        }

        public ModuleState GetState()
        {
            return ModuleState.RUN;
        }

        public void SetRunState(RUNState state)
        {

        }

        public void SetModules(List<IModule> modules)
        {

        }

        /// <summary>
        /// These IModule members have no behaviour here and return null, false or empty lists.
        /// </summary>
        public DataStruct GetData(string key)
        {
            return null;
        }

        public List<IModule> GetChildren()
        {
            return null;
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public List<MtdItem> GetMtdItems()
        {
            return new List<MtdItem>();
        }

        public bool SetMtdValue(MtdValue value)
        {
            return false;
        }

        public List<ErrorCfg> GetErrorCfgs()
        {
            return new List<ErrorCfg>();
        }
    }

    public class SignalProcessorCfg
    {
        public SignalProcessorCfg()
        {
            RefreshInterval = 1;
            ModuleName = "模块名称";
            SignalName = "信号名称";
            // The default IntervalTime of 50 gives 20-sample batches. RefreshInterval is in
            // seconds, as TimeSpan.FromSeconds uses it.
            IntervalTime = 50;
        }
        public string ModuleName { get; set; }
        public string SignalName { get; set; }
        public long IntervalTime { get; set; }
        public double RefreshInterval { get; set; }
        public SignalCfg SignalCfg { get; set; }
        public int ChannelID { get; set; }
    }
}

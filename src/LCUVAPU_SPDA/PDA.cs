/*
 * Connects to a device over a raw TCP NetMQ stream socket, sends the configured command strings at
 * a fixed interval, and turns the line-delimited ASCII replies into PDADataFrame objects in
 * CommandQueue. LoadCfg must run first, because it creates the queues and reads PDACfg. Run then
 * blocks in the poller loop. On the poller thread, a timer fills send with PDAList while
 * connected, SendReady drains it, and ReceiveReady pushes each data frame into a NetMQQueue. A
 * separate low-priority thread takes from that queue, splits the bytes at line feeds, parses each
 * line and appends valid frames to CommandQueue. Monitor events switch IsConnected, the timer and
 * the module's error states 1, 2 and 3.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using NetMQ;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{

    public class PDA
    {

        /// <summary>
        /// 配置项存储的队列
        /// </summary>
        public ConcurrentQueue<PDADataFrame> CommandQueue { get; set; }

        /// <summary>
        /// 模块配置信息
        /// </summary>
        public PDACfg pDACfg { get; set; }

        /// <summary>
        /// 异步发送队列
        /// </summary>
        public ConcurrentQueue<string> send;

        /// <summary>
        /// 异步接收的队列
        /// </summary>

        private NetMQ.NetMQQueue<byte[]> queue;

        /// <summary>
        /// Fires on the poller thread every NetMQTimerInterval seconds, but only between a
        /// Connected and a Disconnected monitor event.
        /// </summary>
        NetMQ.NetMQTimer netMQTimer { get; set; }
        /// <summary>
        /// Error counter that only UVCommandThread increments and logs, both for lines that fail to
        /// parse and for idle checks with more than 128 buffered bytes.
        /// </summary>
        long count = 0;

        /// <summary>
        /// 根据配置文件加载模块配置
        /// </summary>
        /// <param name="sysCfg">系统配置文件地址</param>
        /// <param name="usrCfg">用户配置文件地址</param>
        /// <returns></returns>
        public bool LoadCfg(string sysCfg, string usrCfg)
        {
            try
            {
                // The queues are created here and not in Run, so LoadCfg has to be called before
                // Run or any handler touches them.
                queue = new NetMQ.NetMQQueue<byte[]>();
                CommandQueue = new ConcurrentQueue<PDADataFrame>();
                send = new ConcurrentQueue<string>();
                //加载模块配置
                pDACfg = mConfig.XmlRead<PDACfg>(sysCfg);
                // Success means only that XmlRead returned an object. A null result or an
                // exception gives false.
                if (pDACfg != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {

                Log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// 初始化连接信息
        /// </summary>
        public void Run()
        {
            // Created disabled so that no commands are queued before the socket reports a
            // connection.
            netMQTimer = new NetMQ.NetMQTimer(TimeSpan.FromSeconds(pDACfg.NetMQTimerInterval));
            netMQTimer.Enable = false;
            netMQTimer.Elapsed += NetMQTimer_Elapsed;
            using (var client = new NetMQ.Sockets.StreamSocket())
            {
                using (var m_poller = new NetMQ.NetMQPoller())   // 主消息监听器 ， 用于监听发送的消息
                {
                    m_poller.Add(netMQTimer);
                    // The monitor is attached to the poller before Connect so the first Connected
                    // event is not missed. It reports only connect and disconnect events.
                    var monitor = new NetMQ.Monitoring.NetMQMonitor(client, "inproc://monitor.socket", NetMQ.SocketEvents.Connected | NetMQ.SocketEvents.Disconnected);
                    // Error 1 is raised up front and cleared by Monitor_Connected once the link is
                    // up.
                    ErrorHandler.GetInstance().UpdateError(pDACfg.ModuleId, 1, true);
                    monitor.Connected += Monitor_Connected;
                    monitor.Disconnected += Monitor_Disconnected;
                    monitor.AttachToPoller(m_poller);
                    // Linger sets how long unsent frames are kept when the socket is closed at the
                    // end of the using block.
                    client.Options.Linger = TimeSpan.FromSeconds(5); //设置超时
                    client.Connect($"tcp://{pDACfg.IP}:{pDACfg.Port}");
                    m_poller.Add(client);
                    //消息监听器 ， Received
                    client.SendReady += Client_SendReady;
                    client.ReceiveReady += Client_ReceiveReady;

                    // Parsing runs on its own thread so it does not stall socket I/O. It is linked
                    // to the poller only through queue.
                    Thread thread = new Thread(UVCommandThread);
                    thread.Priority = ThreadPriority.Lowest;
                    thread.Start();
                    // Blocks this thread until the poller stops. The sockets are disposed
                    // afterwards.
                    m_poller.Run();       // 开启循环！
                }
            }
        }
        public bool IsConnected { get; set; }
        private void Monitor_Disconnected(object sender, NetMQ.Monitoring.NetMQMonitorSocketEventArgs e)
        {
            netMQTimer.Enable = false;
            IsConnected = false;
            // Each ErrorHandler update is guarded by a Status lookup so that a state is only
            // changed when needed. On disconnect, error 3 is raised and error 2 is cleared.
            if (!ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == pDACfg.ModuleId && x.Cfg.ErrorId == 3))
            {
                ErrorHandler.GetInstance().UpdateError(pDACfg.ModuleId, 3, true);
            }
            if (ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == pDACfg.ModuleId && x.Cfg.ErrorId == 2))
            {
                ErrorHandler.GetInstance().UpdateError(pDACfg.ModuleId, 2, false);
            }
            Log.Info("PDA Socket disconnected.");
        }
        private List<string> infolist = new List<string>();
        private void Monitor_Connected(object sender, NetMQ.Monitoring.NetMQMonitorSocketEventArgs e)
        {
            // Connecting restarts command polling, clears errors 1 and 3 and raises error 2, the
            // reverse of Monitor_Disconnected.
            netMQTimer.Enable = true;
            IsConnected = true;
            if (ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == pDACfg.ModuleId && x.Cfg.ErrorId == 1))
            {
                ErrorHandler.GetInstance().UpdateError(pDACfg.ModuleId, 1, false);
            }
            if (ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == pDACfg.ModuleId && x.Cfg.ErrorId == 3))
            {
                ErrorHandler.GetInstance().UpdateError(pDACfg.ModuleId, 3, false);
            }
            if (!ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == pDACfg.ModuleId && x.Cfg.ErrorId == 2))
            {
                ErrorHandler.GetInstance().UpdateError(pDACfg.ModuleId, 2, true);
            }
            Log.Info("PDA Socket connected.");
        }

        private void NetMQTimer_Elapsed(object sender, NetMQ.NetMQTimerEventArgs e)
        {

            // The 100-item check stops the send queue from growing when sends are not drained.
            // Each tick adds the whole PDAList, so a batch of n commands can lift the count to
            // 99+n.
            if (send.Count < 100)
            {
                pDACfg.PDAList.ForEach(x =>
                {
                    send.Enqueue(x);
                });

            }
        }
        private void Client_SendReady(object sender, NetMQ.NetMQSocketEventArgs e)
        {
            while (send.TryDequeue(out string item))
            {
                // Each command is trimmed and ended with CR LF, so " X " becomes "X\r\n".
                item = item.Trim() + "\r\n";
                // The stream socket takes a routing identity frame followed by the payload frame.
                // The identity sent here is this socket's own Options.Identity.
                e.Socket.SendMoreFrame(e.Socket.Options.Identity).SendFrame(item);
            }

        }

        private void UVCommandThread()
        {
            // Keeps bytes across loop passes, so a line split over several received frames is
            // joined once its line feed arrives.
            ConcurrentQueue<byte> data = new ConcurrentQueue<byte>();
            while (true)
            {
                // Waits for the next data frame from Client_ReceiveReady and appends its bytes in
                // order.
                Array.ForEach(queue.Dequeue(), x => data.Enqueue(x));
                // Byte 10 is the line feed. Only complete lines are returned, and any unterminated
                // tail stays in data.
                List<IEnumerable<byte>> bytes = GetMessage(data, 10);
                if (bytes.Count > 0)
                {
                    bytes.ForEach(x =>
                    {
                        if (!GetPDACommand(x))
                        {
                            Log.Info($"当前错误计数:{++count} 解析数据异常:{Encoding.ASCII.GetString(x.ToArray())}");
                        }


                    });

                }
                else
                {
                    // No complete line came in. If more than 128 bytes are waiting without a line
                    // feed, the counter is bumped, but the bytes are kept.
                    if (data.Count > 128)
                    {
                        Log.Info($"当前错误计数:{++count}");
                    }

                }

            }
        }

        private IEnumerable<byte[]> GetMessage(byte[] bytes)
        {
            IEnumerable<byte[]> bytesList = new List<byte[]>();
            // Cuts the buffer into 16-byte blocks only when its length is an exact multiple of 16.
            // For example, 48 bytes give three blocks and 50 bytes give an empty result.
            var count = Math.DivRem(bytes.Length, 16, out int surplus);
            if (surplus == 0)
            {
                for (int i = 0; i < count; i++)
                {
                    bytesList = bytesList.Append(bytes.Skip(i * 16).Take(16).ToArray());
                }
            }
            return bytesList;
        }
        private List<IEnumerable<byte>> GetMessage(ConcurrentQueue<byte> bytes, byte bt1)
        {
            List<IEnumerable<byte>> bytesList = new List<IEnumerable<byte>>();
            // Each pass dequeues up to and including the next delimiter, which it drops. For
            // example, the bytes of "a\n\nb" yield ["a"], skip the empty segment and leave "b"
            // queued for later.
            while (bytes.Contains(bt1))
            {
                var temp = new List<byte>();
                while (bytes.TryDequeue(out byte b) && b != bt1)
                {
                    temp.Add(b);
                }
                if (temp.Any())
                {
                    bytesList.Add(temp);
                }
            }
            return bytesList;
        }

        /// <summary>
        /// 更新变量
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool GetPDACommand(IEnumerable<byte> message)
        {
            try
            {
                if (GetPDADataFrame(message, out PDADataFrame pDADataFrame))
                {
                    // Caps the queue: above 10000 frames the oldest is dropped before adding, so
                    // it stays at about 10001 entries.
                    if (CommandQueue.Count > 10000)
                    {
                        CommandQueue.TryDequeue(out _);
                    }
                    CommandQueue.Enqueue(pDADataFrame);
                    return true;
                }
            }
            catch (Exception ex)
            {

                // Conversion errors from GetPDADataFrame, such as non-numeric fields, end up here
                // and make the line count as a parse failure.
                Log.Error(ex);
            }
            return false;
        }


        /// <summary>
        /// 解析数据帧
        /// </summary>
        /// <param name="data"></param>
        /// <param name="pDADataFrame"></param>
        /// <returns></returns>
        private bool GetPDADataFrame(IEnumerable<byte> data, out PDADataFrame pDADataFrame)
        {
            pDADataFrame = new PDADataFrame();
            // Splits on commas that are not inside braces, so "5,3,2,{1,2,3},{4,5}" gives the five
            // fields 5, 3, 2, {1,2,3} and {4,5}. Trim also removes the CR left before the line
            // feed.
            var datas = Regex.Split(Encoding.ASCII.GetString(data.ToArray()).Trim(), @"(?<!{[^}]*)\,(?![^{]*})");
            // Exactly five fields are required. Any other count returns false with an empty frame.
            if (datas.Length == 5)
            {
                pDADataFrame.Times = Convert.ToInt32(datas[0]);
                pDADataFrame.Nums_of_3D = Convert.ToInt32(datas[1]);
                pDADataFrame.Nums_of_2D = Convert.ToInt32(datas[2]);
                // The braces are stripped and the inner list is split on commas. The count fields
                // are not compared with the list lengths, and an empty brace pair makes int.Parse
                // throw.
                pDADataFrame.Data_3D = datas[3].Trim('{', '}').Split(',').Select(s => int.Parse(s)).ToList();
                pDADataFrame.Data_2D = datas[4].Trim('{', '}').Split(',').Select(s => int.Parse(s)).ToList();
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// 接受消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Client_ReceiveReady(object sender, NetMQ.NetMQSocketEventArgs e)
        {
            // The stream socket delivers an identity frame with more set to true, then the
            // payload. Only the last frame of a message is handed to the parsing thread.
            var bytes = e.Socket.ReceiveFrameBytes(out bool more);
            if (!more)
            {
                queue.Enqueue(bytes);
            }
        }


    }

    /// <summary>
    /// PDA模块配置项
    /// </summary>
    public class PDACfg
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public PDACfg()
        {
            // Timer interval in seconds, because Run passes it to TimeSpan.FromSeconds.
            NetMQTimerInterval = 2;
        }
        public string ComId;
        public uint ModuleId = 1005;

        public string Name { get; set; } = "OBDERA";
        /// <summary>
        /// PDA的IP地址
        /// </summary>
        public string IP = "192.168.0.50";
        /// <summary>
        /// PDA的端口号
        /// </summary>
        public int Port { get; set; } = 8080;

        public double NetMQTimerInterval { get; set; }

        /// <summary>
        /// 模块的初始化命令项
        /// </summary>
        public List<ClientCmd> InitCmds { get; set; } = new List<ClientCmd>();

        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();

        public string lamp_status { get; set; } = "PDA氘灯状态";
        public string shutter_status { get; set; } = "PDA光闸状态";
        public string lamp_run_time1 { get; set; } = "PDA氘灯运行时间1";
        public string lamp_run_time2 { get; set; } = "PDA氘灯运行时间2";
        public string lights_times { get; set; } = "PDA点灯次数";
        public string lights_good_times { get; set; } = "PDA点灯成功次数";
        public string max_deviation { get; set; } = "PDA校准偏差";
        public string calibration_recult { get; set; } = "PDA校准结果";

        /// <summary>
        /// Command strings queued on each timer tick. It stays null unless the configuration
        /// supplies it.
        /// </summary>
        public List<string> PDAList { get; set; }

        public List<SignalProcessorCfg> SignalSourceCfgList { get; set; }



    }

    /// <summary>
    /// PDA数据帧
    /// </summary>
    public class PDADataFrame
    {
        public int Times { get; set; }
        public int Nums_of_3D { get; set; }
        public int Nums_of_2D { get; set; }
        public List<int> Data_3D { get; set; }
        public List<int> Data_2D { get; set; }
    }


}

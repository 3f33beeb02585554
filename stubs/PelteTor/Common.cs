// Stands in for the PelteTor framework's common helpers: XML configs and the error registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common
{
    public static class mConfig
    {
        /// <summary>
        /// Reads an XML file into T; with catchError an unreadable file is logged and gives null
        /// </summary>
        public static T XmlRead<T>(string path, bool catchError = false) where T : class
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception ex) when (catchError)
            {
                Log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Deep copy through the XML serializer
        /// </summary>
        public static T Clone<T>(T value)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, value);
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// The program's folder
        /// </summary>
        public static string GetRootPath() => AppContext.BaseDirectory.TrimEnd('/', '\\');
    }

    public class ErrorStatus
    {
        public ErrorCfg Cfg { get; set; }
    }

    /// <summary>
    /// The errors now raised, by module and error id
    /// </summary>
    public class ErrorHandler
    {
        private static readonly ErrorHandler instance = new ErrorHandler();
        private readonly List<ErrorStatus> status = new List<ErrorStatus>();

        public static ErrorHandler GetInstance() => instance;

        public List<ErrorStatus> Status
        {
            get
            {
                lock (status)
                {
                    return status.ToList();
                }
            }
        }

        /// <summary>
        /// Raises (adds) or clears (removes) an error
        /// </summary>
        public void UpdateError(uint moduleId, uint errorId, bool raised)
        {
            lock (status)
            {
                status.RemoveAll(x => x.Cfg.ModuleId == moduleId && x.Cfg.ErrorId == errorId);
                if (raised)
                {
                    status.Add(new ErrorStatus { Cfg = new ErrorCfg { ModuleId = moduleId, ErrorId = errorId } });
                }
            }
        }
    }
}

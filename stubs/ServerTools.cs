// Stand-in for the host platform: the health centre's command queue (a command waits in the context's
// T_BAS_HEALTHCOMMAND until a server sets its result by task id; the real centre commands other machines,
// this one only keeps the queue), the hot reload of the plug-in assemblies in the folder that the setting
// ISVPlugInFolder names, and barcodes, drawn with System.Drawing by the ZXing.Net package, with the
// settings Barcode.<key> (values separated by ';').
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Newtonsoft.Json;

namespace Kingdee.BOS.BusinessEntity
{
    public class ResultInfo<T>
    {
        public T Result { get; set; }

        public bool Successful { get; set; }

        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper.HealthCenter
{
    public static class HealthCenterServiceHelper
    {
        /// <summary>Queues the command with its parameters; the result holds the command's task id.</summary>
        public static ResultInfo<string> ExcuteCommad(Context ctx, string command, Dictionary<string, string> parameters)
        {
            string taskId = Guid.NewGuid().ToString("N");
            HostDb.Execute(ctx, "INSERT INTO T_BAS_HEALTHCOMMAND (FTASKID, FCOMMAND, FPARAMETERS, FSTATUS) VALUES (@id, @command, @parameters, 'Waiting')", new[]
            {
                new SqlParam("@id", KDDbType.String, taskId), new SqlParam("@command", KDDbType.String, command),
                new SqlParam("@parameters", KDDbType.String, JsonConvert.SerializeObject(parameters))
            });
            return new ResultInfo<string> { Result = taskId, Successful = true, Message = "" };
        }

        /// <summary>Notes the result of the task's command; unsuccessful when no command has the task id.</summary>
        public static ResultInfo SetExcuteCommadResult(Context ctx, string taskId, ResultInfo<string> result)
        {
            int rows = HostDb.Execute(ctx, "UPDATE T_BAS_HEALTHCOMMAND SET FSTATUS=@status, FRESULT=@result, FMESSAGE=@message WHERE FTASKID=@id", new[]
            {
                new SqlParam("@status", KDDbType.String, result.Successful ? "Completed" : "Failed"), new SqlParam("@result", KDDbType.String, result.Result),
                new SqlParam("@message", KDDbType.String, result.Message), new SqlParam("@id", KDDbType.String, taskId)
            });
            return rows == 0 ? new ResultInfo(string.Format("No command has the task id {0}.", taskId), false) : new ResultInfo("", true);
        }
    }
}

namespace Kingdee.BOS.ISVPlugIn
{
    /// <summary>Loads the plug-in assemblies anew; a type name that names one of them resolves to its newest load.</summary>
    public static class PlugInLoader
    {
        private static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();

        static PlugInLoader()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                lock (loaded)
                {
                    Assembly assembly;
                    return loaded.TryGetValue(new AssemblyName(args.Name).Name, out assembly) ? assembly : null;
                }
            };
        }

        /// <summary>Reads each assembly of the plug-in folder into memory (so the files stay free to replace).</summary>
        public static void UpdatePluginByHot()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, KDConfiguration.GetValue("ISVPlugInFolder") ?? "plugins");
            List<Assembly> assemblies = Directory.GetFiles(folder, "*.dll").Select(f => Assembly.Load(File.ReadAllBytes(f))).ToList();
            lock (loaded)
            {
                foreach (Assembly assembly in assemblies) loaded[assembly.GetName().Name] = assembly;
            }
        }
    }
}

namespace Kingdee.BOS.Core.NotePrint
{
    /// <summary>How a barcode is drawn: its format (a ZXing format name, such as CODE_128 or QR_CODE), its height and its margin, in pixels.</summary>
    public class BarcodeParameter
    {
        public string Format { get; set; } = "CODE_128";

        public int Height { get; set; } = 50;

        public int Margin { get; set; } = 10;
    }
}

namespace Kingdee.BOS.ServiceHelper.Report
{
    public static class BarcodeServiceHelper
    {
        private static ZXing.BarcodeWriter Writer(BarcodeParameter parameter)
        {
            return new ZXing.BarcodeWriter
            {
                Format = (ZXing.BarcodeFormat)Enum.Parse(typeof(ZXing.BarcodeFormat), parameter.Format, true),
                Options = new ZXing.Common.EncodingOptions { Height = parameter.Height, Margin = parameter.Margin, PureBarcode = true }
            };
        }

        public static Image CreateBarcode(BarcodeParameter parameter, object text)
        {
            return Writer(parameter).Write(Convert.ToString(text));
        }

        /// <summary>The width in pixels of the barcode of the text: its narrowest drawing, margins included.</summary>
        public static decimal CalculateBarcodeWidth(BarcodeParameter parameter, object text)
        {
            return Writer(parameter).Encode(Convert.ToString(text)).Width;
        }

        public static List<string> GetBarcodeConfig(string key)
        {
            string value = KDConfiguration.GetValue("Barcode." + key);
            return value == null ? new List<string>() : value.Split(';').ToList();
        }
    }
}

namespace Kingdee.BOS.ServiceHelper.DbUpdate
{
    public class UpdateDBScheme
    {
    }
}

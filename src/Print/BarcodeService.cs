/*
 * Exposes barcode generation, width measurement and barcode configuration lookup as service calls,
 * each forwarding directly to BarcodeServiceHelper.
 */
using System.Collections.Generic;
using System.Drawing;
using Kingdee.BOS.BusinessEntity.NotePrint;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Mobile.BusinessEntity.Base;
using Kingdee.BOS.Model.Report;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS;
using Kingdee.BOS.BuildBase;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper.Report;
using Kingdee.BOS.Model.ComplexResult;
using Kingdee.BOS.Fabric.BusinessEntity;
using Kingdee.BOS.Metadata.EntityElement;
namespace Kingdee.BOS.ServiceFacade.ServicesStub.Print
{
    /// <summary>
    /// Like the other service stubs it is built from a KDServiceContext passed to KDBaseService,
    /// but none of its methods read that context.
    /// </summary>
    public class BarcodeService : KDBaseService
    {

        public BarcodeService(KDServiceContext context) : base(context)
        {

        }

        /// <summary>
        /// 生成条码
        /// </summary>
        /// <param name="s">参数</param>
        /// <param name="text">码值</param>
        /// <returns>图片</returns>
        public Image CreateBarcode(BarcodeParameter s, string text)
        {
            // No session context is passed, so the image depends only on the barcode parameters
            // and the text to encode.
            return BarcodeServiceHelper.CreateBarcode(s, text);
        }

        /// <summary>
        /// 获取条码宽度
        /// </summary>
        /// <param name="s">参数</param>
        /// <param name="text">码值</param>
        /// <returns>宽度</returns>
        public decimal CalculateBarcodeWidth(BarcodeParameter s, string text)
        {
            // Takes the same two inputs as CreateBarcode and returns the helper's decimal width
            // without producing an image.
            return BarcodeServiceHelper.CalculateBarcodeWidth(s, text);

        }

        /// <summary>
        /// 获取条码配置
        /// </summary>
        /// <param name="key">字段名</param>
        /// <returns>配置参数</returns>
        public List<string> GetBarcodeConfig(string key)
        {
            // Returns the list of configuration strings the helper holds for the given field name.
            return BarcodeServiceHelper.GetBarcodeConfig(key);
        }
    }
}

using System.Data;

namespace DraveLio
{
    internal static class DBQuery
    {
        /// <summary>
        /// 按条码 / UserCode（SKU）/ MultiCode 精确查找在售商品，列：ProductID, BarCode, ProductName,
        /// UnitPrice, Tax, UserCode, CategoryID。可能返回 0、1 或多行。
        /// </summary>
        public static DataTable GetProductByBarcodeOrSKU(string kw)
        {
            return SalesCart.FindProducts(DbConfig.GetConnectionString(), (kw ?? "").Trim());
        }
    }
}

/*
 * A mutable cart row with public fields only. It holds product identity, quantity, prices,
 * discount and tax as decimals, a set of int flags, and ticket details. It has no logic, so its
 * users must keep the total and the fields consistent.
 */
namespace DraveLio
{
    /// <summary>购物车一行（虚拟模式 DataGridView 的数据源）</summary>
    public class VirtualCartLine
    {
        public int ProductID;
        public string Barcode;
        public string UserCode;
        public string ProductName;
        public decimal Qty;
        public decimal Price;
        public decimal Discount;
        public decimal Tax;
        public decimal Price1;
        public decimal Price2;
        public int NoDiscount;
        public int ExtrasLoaded;
        public int PriceManualEdited;
        public int DiscountManualEdited;
        public decimal ReqRate;
        public decimal LineaReq;
        public decimal Total;
        public decimal CostPrice;
        public string CondimentText;
        public decimal CondimentAmount;
        public decimal BasePrice;
        public decimal ProductDiscount;
        public int IsTicket;
        public string TicketCode;
        public int TicketType;
        public int TicketParam;
    }
}

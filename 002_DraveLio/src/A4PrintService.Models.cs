/*
 * Holds the shared data for printing sale documents on A4 with System.Drawing: a blue palette, the
 * column layouts of the item table and of the tax summary, receipt translation state, and plain
 * data classes for the sale, its lines, tax totals, fiscal data, payments, shop and client. The
 * classes are field bags with no logic of their own, filled and read elsewhere in this partial
 * class. Two static dictionaries, one for translations and one for column checks, persist for the
 * life of the process and are shared across calls.
 */
using Microsoft.Win32;
using DraveLio.Presentation;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace DraveLio
{
    public static partial class A4PrintService
    {
        // Paleta de colores
        private static readonly Color Blue = Color.FromArgb(55, 114, 198);
        private static readonly Color LightBlue = Color.FromArgb(235, 242, 252);

        // ────────────── COLUMNAS TABLA DE DETALLE ──────────────

        private class ColDef
        {
            /// <summary>
            /// Key picks the value for the column apart from its Title, so a header can be
            /// translated, as the Subtotal title is, without changing which value fills the cell.
            /// </summary>
            public string Key;
            public string Title;
            /// <summary>
            /// The detail column widths total 945 (160+280+90+90+75+75+75+100) and the tax column
            /// widths total 590, so changing one width changes the table's total width.
            /// </summary>
            public int Width;
            /// <summary>
            /// Near puts text at the start of the cell and Far at its end, so in left-to-right text
            /// the Far amount columns line up on the right.
            /// </summary>
            public StringAlignment Align;
        }

        // Columnas de la tabla de detalle: referencia + desglose fiscal.
        private static readonly ColDef[] DetailColsBase = new ColDef[]
        {
            new ColDef { Key = "Barcode", Title = "Código de barras", Width = 160, Align = StringAlignment.Center },
            new ColDef { Key = "Name",    Title = "Nombre Artículo",  Width = 280, Align = StringAlignment.Near },
            new ColDef { Key = "Price",   Title = "Precio",   Width = 90,  Align = StringAlignment.Far },
            new ColDef { Key = "Qty",     Title = "Cant.",    Width = 90,  Align = StringAlignment.Far },
            new ColDef { Key = "Disc",    Title = "DTO%",     Width = 75,  Align = StringAlignment.Far },
            new ColDef { Key = "Iva",     Title = "IVA%",     Width = 75,  Align = StringAlignment.Far },
            new ColDef { Key = "ReqPct",  Title = "REQ%",     Width = 75,  Align = StringAlignment.Far },
            new ColDef { Key = "Sub",     Title = "Suma",     Width = 100, Align = StringAlignment.Far }
        };

        // Columnas del resumen Base/IVA/REQ/Suma del pie.
        private static readonly ColDef[] TaxCols = new ColDef[]
        {
            new ColDef { Key = "Iva",     Title = "IVA%",            Width = 70,  Align = StringAlignment.Center },
            new ColDef { Key = "Base",    Title = "Base Imponible",  Width = 120, Align = StringAlignment.Far },
            new ColDef { Key = "IvaAmt",  Title = "Importe IVA",     Width = 110, Align = StringAlignment.Far },
            new ColDef { Key = "ReqPct",  Title = "REQ%",            Width = 70,  Align = StringAlignment.Center },
            new ColDef { Key = "ReqAmt",  Title = "Importe REQ",     Width = 110, Align = StringAlignment.Far },
            new ColDef { Key = "Sub",     Title = RT("a4.col.subtotal", "Subtotal"), Width = 110, Align = StringAlignment.Far }
        };

        // ────────────── TRADUCCIONES ──────────────

        private static string currentReceiptLanguage = "es";
        /// <summary>
        /// Keys compare ignoring case, so "ES" and "es" share one entry; each inner dictionary
        /// holds the strings for one language.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> receiptLangCache =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        // ────────────── MODELOS ──────────────

        private class SalePrintContext
        {
            public string SalesNo;
            public DateTime SaleTime;
            public string Cashier;
            public int SalesDocType;
            public bool IsFullInvoice;
            public ClientInfo Client;
            public FiscalInfo Fiscal;
            public List<CartItem> Items;
            public List<TaxSumRow> Sums;
            /// <summary>
            /// OrderDiscountRate is a rate, while DiscAmount holds a money amount; the two are kept
            /// separately.
            /// </summary>
            public decimal OrderDiscountRate;
            public decimal DiscAmount;
            /// <summary>
            /// Cash, Card and Other are amounts by payment method, with Change and GrandTotal
            /// beside them.
            /// </summary>
            public decimal Cash, Card, Other, Change, GrandTotal;
            public string[] ExtraFooterLines;
        }

        private class CartItem
        {
            public string Barcode;
            public string Ref;
            public string Name;
            public decimal Qty;
            public decimal Price;
            public decimal DiscRate;
            public decimal TaxRate;
            public decimal LineReqAmount;
            public decimal ReqPct;
            public decimal LineTotalGross;
            public decimal BaseAmount;
            public decimal TaxAmount;
            /// <summary>
            /// Travels with BaseAmount and TaxAmount, the stored line amounts of the item.
            /// </summary>
            public bool HasDbAmounts;
        }

        // Fila del resumen fiscal del pie (Base + IVA + REQ + Subtotal por tipo IVA).
        private class TaxSumRow
        {
            public decimal TaxRate;
            public decimal BaseAmount;
            public decimal TaxAmount;
            public decimal ReqPct;
            public decimal ReqAmount;
            /// <summary>
            /// GrossAmount completes each row: base, IVA and REQ for one IVA rate.
            /// </summary>
            public decimal GrossAmount;
        }

        private class FiscalInfo
        {
            public string Source;
            public string Serie;
            public string Numero;
            public string QrUrl;
            public string TicketBAITBAI;
            public string QrLabel;
            public string VerifyText;
        }

        /// <summary>
        /// Dictionary is not safe for concurrent writes, so this lock object is kept beside the
        /// column cache it accompanies.
        /// </summary>
        private static readonly object _columnExistsLock = new object();
        /// <summary>
        /// Lookups ignore case, so names differing only in letter case share one cached true or
        /// false.
        /// </summary>
        private static readonly Dictionary<string, bool> _columnExistsCache =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The same payment and discount values as in SalePrintContext, declared here as
        /// auto-properties instead of fields.
        /// </summary>
        private class OrderInfo
        {
            public decimal OrderDiscountRate { get; set; }
            public decimal Cash { get; set; }
            public decimal Card { get; set; }
            public decimal Other { get; set; }
        }

        private class ShopInfo
        {
            public string StoreName;
            public string StoreName2;
            public string CIF;
            public string Address;
            public string City;
            public string Province;
            public string PostCode;
            public string Phone;
            public string Email;
            public string ReceiptLanguage;
            /// <summary>
            /// There is one footer text per document kind (ticket, invoice, vale, quotation),
            /// matching the three two-copy flags below for ticket, invoice and quotation.
            /// </summary>
            public string FooterTicket;
            public string FooterInvoice;
            public string FooterVale;
            public string FooterQuotation;
            public string CurrencySymbol;
            public string TaxName;
            public int BudgetMode;
            public bool PrintTicketA4TwoCopies;
            public bool PrintInvoiceA4TwoCopies;
            public bool PrintQuotationA4TwoCopies;
        }

        private class ClientInfo
        {
            public string Nombre;
            public string CIF;
            public string Telefono;
            public string Direccion;
            public string Ciudad;
            public string Provincia;
            public string PostCode;
            public string Pais;
            public string Email;
        }
    }
}

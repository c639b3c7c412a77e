/*
 * Plain data shapes for the QR menu service. They hold request bodies for adding, updating and
 * deleting cart lines, submitting an order and asking for an e-mail code. They also hold the cart
 * line returned to guests, plus product, pending-line and configuration records used inside the
 * repository. None of them carries logic.
 */
using System.Text.Json.Serialization;

namespace QRmenuService.Models;

public class QrCartAddRequest
{
    public int DeskId { get; set; }
    public int HoldId { get; set; }
    public string? ClientKey { get; set; }
    /// <summary>
    /// Initialized so that a request body without Items deserializes to an empty list rather than
    /// null.
    /// </summary>
    public List<QrCartAddItem> Items { get; set; } = new();
}

public class QrCartAddItem
{
    public int ProductId { get; set; }
    public decimal Qty { get; set; }
    public decimal CondimentAmount { get; set; }
    public string? CondimentText { get; set; }
    public bool IsComboMain { get; set; }
    public string? ComboLocalId { get; set; }
    public string? ComboParentLocalId { get; set; }
    public string? ComboGroupName { get; set; }
    public decimal ComboExtraPrice { get; set; }
}

public class QrCartUpdateQtyRequest
{
    public int CartId { get; set; }
    public int DeskId { get; set; }
    public int HoldId { get; set; }
    public decimal Qty { get; set; }
}

public class QrCartUpdateRemarkRequest
{
    public int CartId { get; set; }
    public int DeskId { get; set; }
    public int HoldId { get; set; }
    public string? ItemRemark { get; set; }
}

public class QrCartDeleteRequest
{
    public int CartId { get; set; }
    public int DeskId { get; set; }
    public int HoldId { get; set; }
}

public class QrSubmitOrderRequest
{
    public int DeskId { get; set; }
    public int HoldId { get; set; }
}

public class DomicilioSendCodeRequest
{
    public string? Email { get; set; }
}

public class QrCartLineDto
{
    public int CartId { get; set; }
    public int DeskId { get; set; }
    public int HoldId { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// Strings default to "", so a new line serializes empty text instead of null.
    /// </summary>
    public string ProductName { get; set; } = "";
    public string ProductName2 { get; set; } = "";
    /// <summary>
    /// Decimal to match the DECIMAL(18,3) Qty column of QRCart, so fractional quantities keep three
    /// places.
    /// </summary>
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountRate { get; set; }
    public decimal TaxRate { get; set; }
    /// <summary>
    /// Subtotal, tax and total are stored with two decimals in QRCart.
    /// </summary>
    public decimal LineSubtotal { get; set; }
    public decimal LineTax { get; set; }
    public decimal LineTotal { get; set; }
    public string ItemRemark { get; set; } = "";
    public string CondimentText { get; set; } = "";
    public bool IsComboMain { get; set; }
    /// <summary>
    /// QRCart keeps both parent links: one to another cart line and one to a HoldDetail line.
    /// </summary>
    public int? ComboParentCartID { get; set; }
    public int? ComboParentDetailID { get; set; }
    public string ComboGroupName { get; set; } = "";
    public decimal ComboExtraPrice { get; set; }
    public string CartGroupID { get; set; } = "";
    public int LineType { get; set; }
    public int DisplayOrder { get; set; }
    public string ClientKey { get; set; } = "";
    /// <summary>
    /// Null when the product has no picture bytes; otherwise the bytes as Base64.
    /// </summary>
    public string? ImageBase64 { get; set; }
    /// <summary>
    /// A single string; AllergensAsync splits the Articulo.AllergenIDs values on commas and
    /// semicolons.
    /// </summary>
    public string AllergenCodes { get; set; } = "";
}

/// <summary>
/// A line for InsertPendingHoldDetail: price and tax as the product gives them, condiments on top.
/// </summary>
public class PendingItemDto
{
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? ProductName2 { get; set; }
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal CondimentAmount { get; set; }
    public string? CondimentText { get; set; }
    public decimal Tax { get; set; }
    public string? Printer { get; set; }
    public bool IsComboMain { get; set; }
    public string? ComboGroupName { get; set; }
    public decimal ComboExtraPrice { get; set; }
}

/// <summary>
/// A product as the QR menu sells it: the price of the desk's price level and the print group.
/// </summary>
public class QrProductDto
{
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? ProductName2 { get; set; }
    /// <summary>
    /// ProductByIdForQrTxAsync falls back to UnitPrice when the level's price is 0 or NULL, so a
    /// product without a level price still sells at its base price.
    /// </summary>
    public decimal Price { get; set; }
    public decimal Tax { get; set; }
    public string? Printer { get; set; }
}

/// <summary>
/// The "QrMenu" section of appsettings.json. The bootstrap hands it to guests, so the SMTP
/// password stays out of the JSON.
/// </summary>
public class QrConfigDto
{
    public bool AllowOrder { get; set; }
    public bool AutoSendKitchen { get; set; }
    public string? ReceiveTimeJson { get; set; }
    public bool DomicilioOrderEnabled { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    public bool SmtpEnableSsl { get; set; }
    public string? SmtpUser { get; set; }
    /// <summary>
    /// The configuration binder used by GetQrConfigAsync does not read this attribute, so the
    /// password still loads from the section before it is decrypted.
    /// </summary>
    [JsonIgnore]
    public string? SmtpPassword { get; set; }
    public string? SmtpFromName { get; set; }
    public string? ReceiveEmail { get; set; }
}

-- Schema of the point-of-sale database: every table and column that the six parts read or write.
-- Run once, as one batch, on a new empty database.
-- Left to the code that creates them at run time: SmsConfig (002), Printsetting and the
-- PrintGroupPrinter columns Copies/PaperType/PrintMode (005, 006), eat_type and the kitchen
-- flags of HoldHeader/HoldDetail/SalesHeader/SalesDetail (006), QRCart and
-- DeskTable.QRCartVersion (006 EnsureQrSchemaAsync), Version (003), #temp tables.
-- Money is decimal(18,2); quantities decimal(18,3) (weighed products).

-- ===== Products =====
CREATE TABLE dbo.Iva (
    ivaid int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Iva PRIMARY KEY,
    tipo nvarchar(50) NULL,
    iva decimal(18,2) NULL CONSTRAINT DF_Iva_iva DEFAULT (0),
    req decimal(18,2) NULL CONSTRAINT DF_Iva_req DEFAULT (0),
    IsDefault bit NULL CONSTRAINT DF_Iva_IsDefault DEFAULT (0)
);

CREATE TABLE dbo.Articuloclase (
    ClaseID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Articuloclase PRIMARY KEY,
    ClaseName nvarchar(200) NULL,
    Orden int NULL,
    Activo bit NULL CONSTRAINT DF_Articuloclase_Activo DEFAULT (1),
    HomeShow bit NULL CONSTRAINT DF_Articuloclase_HomeShow DEFAULT (1),
    CreateTime datetime NULL CONSTRAINT DF_Articuloclase_CreateTime DEFAULT (GETDATE()),
    UpdateTime datetime NULL CONSTRAINT DF_Articuloclase_UpdateTime DEFAULT (GETDATE())
);

CREATE TABLE dbo.Articulo (
    ProductID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Articulo PRIMARY KEY,
    BarCode nvarchar(100) NULL,
    UserCode nvarchar(100) NULL,
    MultiCode nvarchar(1000) NULL,
    ProductName nvarchar(200) NULL,
    Remark nvarchar(500) NULL,
    Image varbinary(max) NULL,
    CategoryID int NULL,
    SupplierID int NULL,
    PricePurchase decimal(18,2) NULL,
    UnitPrice decimal(18,2) NULL,
    UnitPrice2 decimal(18,2) NULL,
    UnitPrice3 decimal(18,2) NULL,
    UnitPrice4 decimal(18,2) NULL,
    UnitPrice5 decimal(18,2) NULL,
    UnitPrice6 decimal(18,2) NULL,
    UnitPrice7 decimal(18,2) NULL,
    UnitPrice8 decimal(18,2) NULL,
    UnitPriceLast decimal(18,2) NULL,
    Discount decimal(18,2) NULL,
    Tax decimal(18,2) NULL,
    QuantityPerUnit nvarchar(50) NULL,
    QuantityTotal decimal(18,2) NULL,
    Discontinued bit NULL CONSTRAINT DF_Articulo_Discontinued DEFAULT (0),
    HomeShow bit NULL CONSTRAINT DF_Articulo_HomeShow DEFAULT (1),
    NoDiscount bit NULL CONSTRAINT DF_Articulo_NoDiscount DEFAULT (0),
    IsWeightProduct bit NULL CONSTRAINT DF_Articulo_IsWeightProduct DEFAULT (0),
    RequireRemark bit NULL CONSTRAINT DF_Articulo_RequireRemark DEFAULT (0),
    ShowInWebShop bit NULL CONSTRAINT DF_Articulo_ShowInWebShop DEFAULT (0),
    Volume decimal(18,3) NULL,
    BoxQty int NULL,
    ShelfLocation nvarchar(50) NULL,
    WarehouseLocation nvarchar(50) NULL,
    ProductPrinter nvarchar(50) NULL,
    TicketType int NULL,
    TicketParam int NULL,
    IsTicket int NULL,
    AllergenIDs nvarchar(200) NULL,
    CreateTime datetime NULL CONSTRAINT DF_Articulo_CreateTime DEFAULT (GETDATE()),
    UpdateTime datetime NULL CONSTRAINT DF_Articulo_UpdateTime DEFAULT (GETDATE())
);

CREATE TABLE dbo.Inventario (
    ProductID int NOT NULL CONSTRAINT PK_Inventario PRIMARY KEY,
    UnitsInStock decimal(18,3) NULL,
    UpdateTime datetime NULL
);

CREATE TABLE dbo.ArticuloQtyPriceRule (
    RuleID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ArticuloQtyPriceRule PRIMARY KEY,
    ProductID int NOT NULL,
    MinQty decimal(18,3) NULL CONSTRAINT DF_ArticuloQtyPriceRule_MinQty DEFAULT (0),
    PriceLevel int NULL CONSTRAINT DF_ArticuloQtyPriceRule_PriceLevel DEFAULT (4),
    SortOrder int NULL,
    IsEnabled bit NULL CONSTRAINT DF_ArticuloQtyPriceRule_IsEnabled DEFAULT (1),
    UpdateTime datetime NULL
);

CREATE TABLE dbo.ArticuloBuyXGetY (
    ProductID int NOT NULL CONSTRAINT PK_ArticuloBuyXGetY PRIMARY KEY,
    IsEnabled bit NULL CONSTRAINT DF_ArticuloBuyXGetY_IsEnabled DEFAULT (0),
    BuyQty int NULL,
    PayQty int NULL,
    UpdateTime datetime NULL
);

CREATE TABLE dbo.CondimentCategory (
    CategoryID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_CondimentCategory PRIMARY KEY,
    Name nvarchar(100) NULL,
    Sort int NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL
);

CREATE TABLE dbo.CondimentItem (
    ItemID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_CondimentItem PRIMARY KEY,
    CategoryID int NULL,
    Name nvarchar(100) NULL,
    Amount decimal(18,2) NULL,
    Sort int NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL
);

-- ===== Suppliers, stock-in =====
CREATE TABLE dbo.Suppliers (
    SupplierID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Suppliers PRIMARY KEY,
    SupplierName nvarchar(200) NULL,
    ContactName nvarchar(100) NULL,
    Phone nvarchar(50) NULL,
    Email nvarchar(120) NULL,
    Address nvarchar(300) NULL,
    Note nvarchar(max) NULL,
    IsActive bit NULL CONSTRAINT DF_Suppliers_IsActive DEFAULT (1),
    CreateTime datetime NULL,
    UpdateTime datetime NULL
);

-- FormSuppliers refuses to delete a supplier with stock-in documents (SqlException branch).
CREATE TABLE dbo.StockInHeader (
    StockInID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_StockInHeader PRIMARY KEY,
    SupplierID int NULL CONSTRAINT FK_StockInHeader_Suppliers REFERENCES dbo.Suppliers (SupplierID),
    CategoryID int NULL,
    TotalQty decimal(18,3) NULL,
    TotalAmount decimal(18,2) NULL,
    Remark nvarchar(500) NULL,
    PaymentMethod nvarchar(50) NULL,
    PaymentStatus nvarchar(50) NULL,
    ExpectedPayTime datetime NULL,
    DocumentType nvarchar(50) NULL,
    CreatedBy nvarchar(100) NULL,
    CreateTime datetime NULL,
    UpdateTime datetime NULL
);

CREATE TABLE dbo.StockInDetail (
    DetailID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_StockInDetail PRIMARY KEY,
    StockInID int NOT NULL,
    ProductID int NULL,
    BarCode nvarchar(100) NULL,
    Quantity decimal(18,3) NULL,
    PricePurchase decimal(18,2) NULL,
    CreateTime datetime NULL
);

-- ===== Clients =====
CREATE TABLE dbo.Clients (
    ClientID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Clients PRIMARY KEY,
    NombreES nvarchar(200) NULL,
    CIF nvarchar(50) NULL,
    Domicilio nvarchar(300) NULL,
    CodigoPostal nvarchar(50) NULL,
    Poblacion nvarchar(100) NULL,
    Provincia nvarchar(100) NULL,
    Pais nvarchar(100) NULL,
    CountryID nvarchar(50) NULL,
    Telefono nvarchar(50) NULL,
    Email nvarchar(120) NULL,
    Cumpleano datetime NULL,
    Descuento decimal(18,2) NULL,
    SerSocio bit NULL CONSTRAINT DF_Clients_SerSocio DEFAULT (0),
    TarjetaSocioID nvarchar(80) NULL,
    ClientPassword nvarchar(100) NULL,
    facturaconiva bit NULL CONSTRAINT DF_Clients_facturaconiva DEFAULT (0),
    precioconiva bit NULL CONSTRAINT DF_Clients_precioconiva DEFAULT (0),
    facturaconReq bit NULL CONSTRAINT DF_Clients_facturaconReq DEFAULT (0),
    Verifatuverificado bit NULL CONSTRAINT DF_Clients_Verifatuverificado DEFAULT (0),
    IsActive bit NULL CONSTRAINT DF_Clients_IsActive DEFAULT (1),
    Observacion nvarchar(max) NULL,
    Puntos decimal(18,2) NULL CONSTRAINT DF_Clients_Puntos DEFAULT (0),
    CreateTime datetime NULL,
    UpdateTime datetime NULL
);

CREATE TABLE dbo.ClientBalanceLog (
    ID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ClientBalanceLog PRIMARY KEY,
    ClientID int NULL,
    ChangeType nvarchar(50) NULL,
    Amount decimal(18,2) NULL,
    BalanceBefore decimal(18,2) NULL,
    BalanceAfter decimal(18,2) NULL,
    RefType nvarchar(50) NULL,
    Remark nvarchar(500) NULL,
    OperatorName nvarchar(100) NULL,
    CreateTime datetime NULL CONSTRAINT DF_ClientBalanceLog_CreateTime DEFAULT (GETDATE())
);

CREATE TABLE dbo.ClientWaiver (
    WaiverID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ClientWaiver PRIMARY KEY,
    ClientID int NULL,
    WaiverVersion nvarchar(50) NULL,
    WaiverTitle nvarchar(200) NULL,
    SignName nvarchar(200) NULL,
    SignEmail nvarchar(120) NULL,
    SignDNI nvarchar(50) NULL,
    SignTime datetime NULL,
    PdfFilePath nvarchar(500) NULL,
    EmailSent bit NULL CONSTRAINT DF_ClientWaiver_EmailSent DEFAULT (0),
    EmailSentTime datetime NULL
);

-- No column of PuntosLog is named in the code (only DELETE and RESEED): the columns beyond the
-- identity follow ClientBalanceLog.
CREATE TABLE dbo.PuntosLog (
    ID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PuntosLog PRIMARY KEY,
    ClientID int NULL,
    SalesID int NULL,
    Puntos decimal(18,2) NULL,
    PuntosBefore decimal(18,2) NULL,
    PuntosAfter decimal(18,2) NULL,
    Remark nvarchar(500) NULL,
    OperatorName nvarchar(100) NULL,
    CreateTime datetime NULL CONSTRAINT DF_PuntosLog_CreateTime DEFAULT (GETDATE())
);

-- ===== Users =====
-- PasswordHash holds FormUserEdit.HashPassword's salted hash, or a plain password (the admin row below,
-- FormInitialize's reset) that FormLogin compares as it is.
CREATE TABLE dbo.Users (
    UserID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Users PRIMARY KEY,
    LoginName nvarchar(50) NOT NULL,
    PasswordHash nvarchar(100) NOT NULL CONSTRAINT DF_Users_PasswordHash DEFAULT (N''),
    FullName nvarchar(100) NOT NULL CONSTRAINT DF_Users_FullName DEFAULT (N''),
    Role nvarchar(50) NOT NULL CONSTRAINT DF_Users_Role DEFAULT (N'Cajero'),
    Phone nvarchar(50) NULL,
    Email nvarchar(120) NULL,
    IsActive bit NOT NULL CONSTRAINT DF_Users_IsActive DEFAULT (1),
    Perm_PriceEdit bit NOT NULL CONSTRAINT DF_Users_Perm_PriceEdit DEFAULT (0),
    Perm_Discount bit NOT NULL CONSTRAINT DF_Users_Perm_Discount DEFAULT (0),
    Perm_QuotePrint bit NOT NULL CONSTRAINT DF_Users_Perm_QuotePrint DEFAULT (0),
    Perm_Return bit NOT NULL CONSTRAINT DF_Users_Perm_Return DEFAULT (0),
    Perm_ProductEdit bit NOT NULL CONSTRAINT DF_Users_Perm_ProductEdit DEFAULT (0),
    Perm_ClientEdit bit NOT NULL CONSTRAINT DF_Users_Perm_ClientEdit DEFAULT (0),
    Perm_Maintenance bit NOT NULL CONSTRAINT DF_Users_Perm_Maintenance DEFAULT (0),
    Perm_DailyClose bit NOT NULL CONSTRAINT DF_Users_Perm_DailyClose DEFAULT (0),
    Perm_StockIn bit NOT NULL CONSTRAINT DF_Users_Perm_StockIn DEFAULT (0),
    Perm_NewVale bit NOT NULL CONSTRAINT DF_Users_Perm_NewVale DEFAULT (0),
    CreatedAt datetime NULL CONSTRAINT DF_Users_CreatedAt DEFAULT (GETDATE()),
    UpdatedAt datetime NULL
);

-- ===== Sales =====
-- FormUsers refuses to delete a user with sales (SqlException branch).
CREATE TABLE dbo.SalesHeader (
    SalesID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_SalesHeader PRIMARY KEY,
    SalesNo nvarchar(50) NULL,
    SalesDateTime datetime NULL CONSTRAINT DF_SalesHeader_SalesDateTime DEFAULT (GETDATE()),
    StoreID int NULL,
    UserID int NULL CONSTRAINT FK_SalesHeader_Users REFERENCES dbo.Users (UserID),
    ClientID int NULL,
    HoldID int NULL,
    Subtotal decimal(18,2) NULL,
    DiscountRate decimal(18,2) NULL,
    DiscountAmount decimal(18,2) NULL,
    TaxTotal decimal(18,2) NULL,
    GrandTotal decimal(18,2) NULL,
    REQtotal decimal(18,2) NULL,
    Remark nvarchar(max) NULL,
    StatFlag int NULL CONSTRAINT DF_SalesHeader_StatFlag DEFAULT (0),
    SalesDocType int NULL CONSTRAINT DF_SalesHeader_SalesDocType DEFAULT (0),
    TipoFactura nvarchar(10) NULL,
    FacturaNo nvarchar(50) NULL,
    FacturaConREQ bit NULL CONSTRAINT DF_SalesHeader_FacturaConREQ DEFAULT (0),
    VerifactuSerie nvarchar(50) NULL,
    VerifactuNumero int NULL,
    VerifactuQR nvarchar(1000) NULL,
    VerifactuEstado nvarchar(50) NULL,
    VerifactuSentJson nvarchar(max) NULL,
    VerifactuRespJson nvarchar(max) NULL,
    TicketBAISerie nvarchar(50) NULL,
    TicketBAINumero int NULL,
    TicketBAIQR nvarchar(1000) NULL,
    TicketBAITBAI nvarchar(200) NULL,
    TicketBAITipo nvarchar(50) NULL,
    TicketBAIEstado nvarchar(50) NULL,
    TicketBAIFecha nvarchar(20) NULL,
    TicketBAIHora nvarchar(20) NULL,
    TicketBAITotal decimal(18,2) NULL,
    TicketBAITotalFinal decimal(18,2) NULL,
    TicketBAISentJson nvarchar(max) NULL,
    TicketBAIRespJson nvarchar(max) NULL,
    UpdateTime datetime NULL
);

CREATE TABLE dbo.SalesDetail (
    DetailID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_SalesDetail PRIMARY KEY,
    SalesID int NOT NULL,
    OrderNo int NULL,
    ProductID int NULL,
    ProductName nvarchar(200) NULL,
    Barcode nvarchar(100) NULL,
    Ref nvarchar(100) NULL,
    Qty decimal(18,3) NULL,
    UnitPrice decimal(18,2) NULL,
    DiscountRate decimal(18,2) NULL,
    TaxRate decimal(18,2) NULL,
    ReqRate decimal(18,2) NULL,
    LineaReq decimal(18,2) NULL,
    LineSubtotal decimal(18,2) NULL,
    LineTax decimal(18,2) NULL,
    LineTotal decimal(18,2) NULL
);

CREATE TABLE dbo.SalesPayment (
    PaymentID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_SalesPayment PRIMARY KEY,
    SalesID int NOT NULL,
    PayMethodID int NOT NULL,
    Amount decimal(18,2) NULL,
    [Change] decimal(18,2) NULL
);

CREATE TABLE dbo.Vale (
    ValeID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Vale PRIMARY KEY,
    SalesID int NULL,
    Amount decimal(18,2) NULL,
    ValeCode nvarchar(50) NULL,
    CreateTime datetime NULL CONSTRAINT DF_Vale_CreateTime DEFAULT (GETDATE()),
    IsUsed bit NULL CONSTRAINT DF_Vale_IsUsed DEFAULT (0),
    UsedTime datetime NULL,
    Remark nvarchar(500) NULL,
    Razon nvarchar(200) NULL,
    UserName nvarchar(100) NULL
);

-- ===== Held orders, desks, kitchen =====
CREATE TABLE dbo.HoldHeader (
    HoldID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_HoldHeader PRIMARY KEY,
    HoldNo nvarchar(50) NULL,
    StoreID int NULL,
    UserID int NULL,
    HoldDateTime datetime NULL CONSTRAINT DF_HoldHeader_HoldDateTime DEFAULT (GETDATE()),
    Subtotal decimal(18,2) NULL,
    DiscountRate decimal(18,2) NULL,
    DiscountAmount decimal(18,2) NULL,
    TaxTotal decimal(18,2) NULL,
    GrandTotal decimal(18,2) NULL,
    REQtotal decimal(18,2) NULL,
    Status int NULL CONSTRAINT DF_HoldHeader_Status DEFAULT (0),
    Remark nvarchar(max) NULL,
    ClientID int NULL,
    DeskID int NULL,
    DeskName nvarchar(100) NULL,
    ZonaID int NULL,
    ZonaName nvarchar(100) NULL,
    GuestCount int NULL,
    OpenTime datetime NULL,
    LastAddTime datetime NULL,
    OrderStatus int NULL,
    DomicilioAddressID int NULL,
    DomicilioAddress nvarchar(500) NULL
);

CREATE TABLE dbo.HoldDetail (
    HoldDetailID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_HoldDetail PRIMARY KEY,
    HoldID int NOT NULL,
    OrderNo int NULL,
    ProductID int NULL,
    ProductName nvarchar(200) NULL,
    ProductName2 nvarchar(200) NULL,
    SplitNo int NULL,
    Qty decimal(18,3) NULL,
    UnitPrice decimal(18,2) NULL,
    DiscountRate decimal(18,2) NULL,
    TaxRate decimal(18,2) NULL,
    ReqRate decimal(18,2) NULL,
    LineaReq decimal(18,2) NULL,
    LineSubtotal decimal(18,2) NULL,
    LineTax decimal(18,2) NULL,
    LineTotal decimal(18,2) NULL,
    CostPrice decimal(18,2) NULL,
    ItemRemark nvarchar(500) NULL,
    CondimentText nvarchar(500) NULL,
    isprint bit NULL CONSTRAINT DF_HoldDetail_isprint DEFAULT (0),
    ordertime datetime NULL,
    printer nvarchar(50) NULL,
    camarero nvarchar(100) NULL,
    ReturnTime datetime NULL,
    IsComboMain int NULL,
    ComboParentDetailID int NULL,
    ComboGroupName nvarchar(100) NULL,
    ComboExtraPrice decimal(18,2) NULL
);

CREATE TABLE dbo.DeskTable (
    DeskID int NOT NULL CONSTRAINT PK_DeskTable PRIMARY KEY,
    DeskNo nvarchar(50) NULL,
    ZonaID int NULL,
    ZonaName nvarchar(100) NULL,
    GuestCount int NULL,
    OpenTime datetime NULL,
    Status int NULL CONSTRAINT DF_DeskTable_Status DEFAULT (0),
    CurrentHoldID int NULL,
    CurrentHoldNo nvarchar(50) NULL,
    UpdateTime datetime NULL
);

CREATE TABLE dbo.PrintGroup (
    PrintGroupID int NOT NULL CONSTRAINT PK_PrintGroup PRIMARY KEY,
    GroupName nvarchar(100) NULL
);

CREATE TABLE dbo.PrintGroupPrinter (
    ID int NOT NULL CONSTRAINT PK_PrintGroupPrinter PRIMARY KEY,
    PrintGroupID int NOT NULL,
    PrinterName nvarchar(200) NULL
);

-- Kitchen print queue: 006 and 002 write Data (JSON), 005 takes rows in ID order.
CREATE TABLE dbo.Printtask (
    ID bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_Printtask PRIMARY KEY,
    Data nvarchar(max) NULL,
    [Time] datetime NOT NULL CONSTRAINT DF_Printtask_Time DEFAULT (GETDATE())
);

CREATE TABLE dbo.DomicilioAddressZone (
    ZoneID int NOT NULL CONSTRAINT PK_DomicilioAddressZone PRIMARY KEY,
    ZoneName nvarchar(100) NULL,
    PostCode nvarchar(20) NULL,
    DeliveryFee decimal(18,2) NULL,
    IsActive bit NULL CONSTRAINT DF_DomicilioAddressZone_IsActive DEFAULT (1),
    SortNo int NULL,
    Remark nvarchar(500) NULL
);

CREATE TABLE dbo.DomicilioAddress (
    AddressID int NOT NULL CONSTRAINT PK_DomicilioAddress PRIMARY KEY,
    AddressText nvarchar(500) NULL,
    StreetName nvarchar(200) NULL,
    StreetNo nvarchar(50) NULL,
    PostCode nvarchar(20) NULL,
    ZoneID int NULL,
    Remark nvarchar(500) NULL
);

-- ===== Shop =====
CREATE TABLE dbo.ShopInfo (
    ShopID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ShopInfo PRIMARY KEY,
    StoreName nvarchar(200) NULL,
    StoreName2 nvarchar(200) NULL,
    CIF nvarchar(50) NULL,
    City nvarchar(100) NULL,
    Province nvarchar(100) NULL,
    PostCode nvarchar(20) NULL,
    Address nvarchar(300) NULL,
    Phone nvarchar(50) NULL,
    Email nvarchar(120) NULL,
    FooterTicket nvarchar(max) NULL,
    FooterInvoice nvarchar(max) NULL,
    FooterVale nvarchar(max) NULL,
    FooterQuotation nvarchar(max) NULL,
    CurrencySymbol nvarchar(10) NULL,
    TaxName nvarchar(20) NULL,
    VipPrefix nvarchar(20) NULL,
    SalesDocType int NULL CONSTRAINT DF_ShopInfo_SalesDocType DEFAULT (0),
    ReceiptLanguage nvarchar(10) NULL,
    BudgetMode int NULL CONSTRAINT DF_ShopInfo_BudgetMode DEFAULT (0),
    PrintTicketA4TwoCopies bit NULL CONSTRAINT DF_ShopInfo_PrintTicketA4TwoCopies DEFAULT (0),
    PrintInvoiceA4TwoCopies bit NULL CONSTRAINT DF_ShopInfo_PrintInvoiceA4TwoCopies DEFAULT (0),
    PrintQuotationA4TwoCopies bit NULL CONSTRAINT DF_ShopInfo_PrintQuotationA4TwoCopies DEFAULT (0),
    EnableGlobalDiscount bit NULL CONSTRAINT DF_ShopInfo_EnableGlobalDiscount DEFAULT (0),
    GlobalDiscountRate decimal(18,2) NULL CONSTRAINT DF_ShopInfo_GlobalDiscountRate DEFAULT (0),
    GlobalDiscountMode int NULL CONSTRAINT DF_ShopInfo_GlobalDiscountMode DEFAULT (0),
    VerifactuEnabled bit NULL CONSTRAINT DF_ShopInfo_VerifactuEnabled DEFAULT (0),
    VerifactuUser nvarchar(100) NULL,
    VerifactuPassword nvarchar(200) NULL,
    TicketBAIEnabled bit NULL CONSTRAINT DF_ShopInfo_TicketBAIEnabled DEFAULT (0),
    TicketBAIUser nvarchar(100) NULL,
    TicketBAIPassword nvarchar(200) NULL,
    ShopUUID nvarchar(100) NULL,
    FiscalMode int NULL CONSTRAINT DF_ShopInfo_FiscalMode DEFAULT (0),
    FiscalExpirationDate datetime NULL,
    FiscalOpenDate datetime NULL,
    FiscalAnnualFee decimal(18,2) NULL,
    FiscalInstallationID nvarchar(100) NULL,
    FiscalSoftwareName nvarchar(100) NULL,
    FiscalSoftwareVersion nvarchar(50) NULL,
    FiscalProducerName nvarchar(200) NULL,
    FiscalProducerTaxID nvarchar(50) NULL,
    FiscalStoreNo nvarchar(50) NULL,
    FiscalCertificateEnabled bit NULL CONSTRAINT DF_ShopInfo_FiscalCertificateEnabled DEFAULT (0),
    FiscalCertificateName nvarchar(400) NULL,
    FiscalCertificateThumbprint nvarchar(100) NULL,
    FiscalCertificateSerialNumber nvarchar(100) NULL,
    FiscalCertificateIssuer nvarchar(400) NULL,
    FiscalCertificateValidFrom datetime NULL,
    FiscalCertificateValidTo datetime NULL,
    FiscalCertificatePfx varbinary(max) NULL,
    FiscalCertificatePasswordEnc nvarchar(max) NULL,
    FiscalCertificateUpdateTime datetime NULL,
    FoodBarcodeMode int NULL CONSTRAINT DF_ShopInfo_FoodBarcodeMode DEFAULT (0),
    Logo varbinary(max) NULL,
    vfmaxfs int NULL,
    vfmaxfc int NULL,
    CreateTime datetime NULL CONSTRAINT DF_ShopInfo_CreateTime DEFAULT (GETDATE()),
    UpdateTime datetime NULL
);

-- ===== Fiscal =====
CREATE TABLE dbo.FiscalInvoiceRecord (
    RecordID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_FiscalInvoiceRecord PRIMARY KEY,
    SalesID int NULL,
    SalesNo nvarchar(50) NULL,
    FiscalMode int NULL,
    InstallationID nvarchar(100) NULL,
    ShopID int NULL,
    ShopUUID nvarchar(100) NULL,
    RecordType nvarchar(20) NULL,
    InvoiceType nvarchar(20) NULL,
    TipoFactura nvarchar(10) NULL,
    Serie nvarchar(50) NULL,
    Numero int NULL,
    FacturaNo nvarchar(50) NULL,
    IssueDateTime datetime NULL,
    SellerName nvarchar(200) NULL,
    SellerTaxID nvarchar(50) NULL,
    ClientID int NULL,
    BuyerName nvarchar(200) NULL,
    BuyerTaxID nvarchar(50) NULL,
    BuyerAddress nvarchar(300) NULL,
    BuyerPostCode nvarchar(20) NULL,
    BuyerCity nvarchar(100) NULL,
    BuyerProvince nvarchar(100) NULL,
    BuyerCountry nvarchar(100) NULL,
    Subtotal decimal(18,2) NULL,
    DiscountAmount decimal(18,2) NULL,
    TaxTotal decimal(18,2) NULL,
    ReqTotal decimal(18,2) NULL,
    GrandTotal decimal(18,2) NULL,
    TaxDetailJson nvarchar(max) NULL,
    SourceJson nvarchar(max) NULL,
    DetailJson nvarchar(max) NULL,
    PrevRecordID int NULL,
    PrevRecordHash nvarchar(200) NULL,
    RecordHash nvarchar(200) NULL,
    SignatureFormat nvarchar(50) NULL,
    SignatureValue nvarchar(max) NULL,
    SignatureXml nvarchar(max) NULL,
    SignatureCertificateName nvarchar(400) NULL,
    SignatureCertificateThumbprint nvarchar(100) NULL,
    SignatureTime datetime NULL,
    QRContent nvarchar(1000) NULL,
    VerifyText nvarchar(1000) NULL,
    AEATSendStatus nvarchar(50) NULL,
    AEATSendTime datetime NULL,
    AEATResponseCode nvarchar(50) NULL,
    AEATResponseText nvarchar(max) NULL,
    Status nvarchar(20) NULL,
    IsCancelled bit NULL CONSTRAINT DF_FiscalInvoiceRecord_IsCancelled DEFAULT (0),
    CreateTime datetime NULL CONSTRAINT DF_FiscalInvoiceRecord_CreateTime DEFAULT (GETDATE()),
    UpdateTime datetime NULL
);

CREATE TABLE dbo.FiscalConfigHistory (
    ID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_FiscalConfigHistory PRIMARY KEY,
    ShopID int NULL,
    ShopUUID nvarchar(100) NULL,
    InstallationID nvarchar(100) NULL,
    FiscalMode int NULL,
    CertificateEnabled bit NULL,
    CertificateName nvarchar(400) NULL,
    CertificateThumbprint nvarchar(100) NULL,
    CertificateSerialNumber nvarchar(100) NULL,
    CertificateIssuer nvarchar(400) NULL,
    CertificateValidFrom datetime NULL,
    CertificateValidTo datetime NULL,
    ProducerName nvarchar(200) NULL,
    ProducerTaxID nvarchar(50) NULL,
    SoftwareName nvarchar(100) NULL,
    SoftwareVersion nvarchar(50) NULL,
    ChangeType nvarchar(50) NULL,
    ChangeNote nvarchar(max) NULL,
    ChangedBy nvarchar(100) NULL
);

-- No column of FiscalEventLog is named in the code (only DELETE and RESEED).
CREATE TABLE dbo.FiscalEventLog (
    ID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_FiscalEventLog PRIMARY KEY,
    SalesID int NULL,
    EventType nvarchar(50) NULL,
    Detail nvarchar(max) NULL,
    CreateTime datetime NULL CONSTRAINT DF_FiscalEventLog_CreateTime DEFAULT (GETDATE())
);

CREATE TABLE dbo.SensitiveOperationLog (
    ID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_SensitiveOperationLog PRIMARY KEY,
    OperationType nvarchar(50) NULL,
    OperationTitle nvarchar(200) NULL,
    UserID int NULL,
    UserName nvarchar(100) NULL,
    PcName nvarchar(100) NULL,
    DeviceID nvarchar(200) NULL,
    ClientID int NULL,
    ClientName nvarchar(200) NULL,
    SalesID int NULL,
    SalesNo nvarchar(50) NULL,
    HoldID int NULL,
    HoldNo nvarchar(50) NULL,
    ProductID int NULL,
    Barcode nvarchar(100) NULL,
    UserCode nvarchar(100) NULL,
    ProductName nvarchar(200) NULL,
    Qty decimal(18,3) NULL,
    OldValue nvarchar(500) NULL,
    NewValue nvarchar(500) NULL,
    AmountBefore decimal(18,2) NULL,
    AmountAfter decimal(18,2) NULL,
    DifferenceAmount decimal(18,2) NULL,
    CartTotal decimal(18,2) NULL,
    Remark nvarchar(500) NULL,
    DetailJson nvarchar(max) NULL,
    CreateTime datetime NULL CONSTRAINT DF_SensitiveOperationLog_CreateTime DEFAULT (GETDATE())
);

-- ===== Notes (FormNota) =====
CREATE TABLE dbo.NotaCategory (
    CategoryID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_NotaCategory PRIMARY KEY,
    Name nvarchar(100) NULL,
    Sort int NULL,
    IsActive bit NULL CONSTRAINT DF_NotaCategory_IsActive DEFAULT (1),
    CreateTime datetime NULL CONSTRAINT DF_NotaCategory_CreateTime DEFAULT (GETDATE()),
    UpdateTime datetime NULL CONSTRAINT DF_NotaCategory_UpdateTime DEFAULT (GETDATE())
);

CREATE TABLE dbo.NotaItem (
    NotaID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_NotaItem PRIMARY KEY,
    CategoryID int NULL,
    NotaDate datetime NULL,
    Title nvarchar(200) NULL,
    Party nvarchar(200) NULL,
    Amount decimal(18,2) NULL,
    OurSide nvarchar(200) NULL,
    Content nvarchar(max) NULL,
    CreateTime datetime NULL CONSTRAINT DF_NotaItem_CreateTime DEFAULT (GETDATE())
);

-- ===== Rows the program needs to start =====
-- ShopID 1 (identity's first value).
INSERT INTO dbo.ShopInfo (StoreName, CreateTime, UpdateTime) VALUES (N'Tienda', GETDATE(), GETDATE());

-- UserID 1: administrator with every permission; login admin, password admin (plain text).
INSERT INTO dbo.Users (LoginName, PasswordHash, FullName, Role, IsActive,
    Perm_PriceEdit, Perm_Discount, Perm_QuotePrint, Perm_Return, Perm_ProductEdit,
    Perm_ClientEdit, Perm_Maintenance, Perm_DailyClose, Perm_StockIn, Perm_NewVale, CreatedAt)
VALUES (N'admin', N'admin', N'Admin', N'Admin', 1,
    1, 1, 1, 1, 1,
    1, 1, 1, 1, 1, GETDATE());

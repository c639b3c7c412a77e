/*
 * Each import test builds a source database from a script, drives one FormManager import form
 * through Run from BackOfficeTests, and compares the POS tables with strings that Rows builds. The
 * import is run twice on the same source, and whole tables are compared, so a duplicated row in
 * any table fails the test. Forms are reached only through their private fields by reflection, so
 * renaming a button or text box breaks these tests without a compile error.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Xunit;
using static DraveLio.Tests.BackOfficeTests;

namespace DraveLio.Tests
{
    /// <summary>
    /// The four imports from other point-of-sale databases, opened from FormManager: each test makes a small source
    /// database (MariaDB on 127.0.0.1:3306 for the MySQL forms, a CREATE DATABASE on the SQL Server stand-in for the
    /// others), clicks every Read then Import button of the form, and reads the rows in a new POS database.
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own BackOfficeDb; the
        /// zero-count check in the unreachable-source test relies on that.
        /// </summary>
        readonly BackOfficeDb db = new BackOfficeDb();
        /// <summary>
        /// SQL_PORT overrides the port; the comma is SQL Server's host,port form that the forms'
        /// txtServer box also takes.
        /// </summary>
        static readonly string SqlServer = "127.0.0.1," + (Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330");
        // the source login the MySQL forms use (root, their fixed password, port 3306)
        const string MySqlRoot = "Server=127.0.0.1;Port=3306;Uid=root;Pwd=YOUR_MYSQL_PASSWORD;Charset=utf8mb4;";

        /// <summary>
        /// The sign-in happens before any form is opened, so every Run call works as the admin
        /// user.
        /// </summary>
        public ImportTests() => db.SignIn("admin");

        [Fact]
        public void FormImportCopiesTheMySqlSource()
        {
            // The plain varchar column keeps the supplier's Chinese name as text, and vale carries
            // the columns of this form's voucher table.
            MySql("bohaosupermarket3", BohaoTables("EmpresaID", "varchar(200)", "'蔬菜'") + @"
CREATE TABLE vale (DocumentoNo varchar(30), Fecha date, DocumentoOrigenNo varchar(30), DocumentoDestinoNo varchar(30), Importe decimal(12,2),
  Localizador varchar(50), Origen varchar(50), Usado tinyint, TiempoCreado datetime, TiempoUsado datetime, Observacion varchar(200), CreadorID int);
INSERT INTO vale VALUES ('V0001', '2026-01-10', '0', '123', 15.50, 'L1', 'devolucion', 0, '2026-01-10 10:00:00', NULL, 'nota', 3);");

            // Both runs must end with 导入完成 in lblStats, or Import fails.
            Import("btnImport", f => Set(f, "txtHost", "127.0.0.1"));
            Import("btnImport", f => Set(f, "txtHost", "127.0.0.1")); // a second run adds no voucher twice

            AssertBohao();
            // Traced from the vale row: DocumentoDestinoNo 123 gives SalesID, Importe 15.50 gives
            // Amount, Usado 0 gives False, Localizador and Observacion are joined with a space
            // into "L1 nota", Origen gives Razon, and CreadorID 3 gives UserName.
            Assert.Equal("123:15.50:V0001:False:L1 nota:devolucion:3", Rows("SELECT SalesID, Amount, ValeCode, IsUsed, Remark, Razon, UserName FROM Vale"));
        }

        [Fact]
        public void FormImportBH297CopiesTheMySqlSource()
        {
            // Uses the ProveedorID column name, and its supplier name is written as a byte literal
            // into a latin1 column, as the BohaoTables summary describes.
            MySql("bohaosupermarket", BohaoTables("ProveedorID", "varchar(200) CHARACTER SET latin1", "X'CADFB2CB'") + @"
CREATE TABLE vale (ValeNo varchar(30), Importe decimal(12,2), Fecha date, Localizador varchar(50), TiempoCreado datetime, Usado tinyint,
  TiempoUsado datetime, Observacion varchar(200));
INSERT INTO vale VALUES ('V0002', 8.25, '2026-01-11', 'L2', '2026-01-11 12:30:00', 0, NULL, 'ok'),
  ('V0003', 3.00, '2026-01-12', 'L3', '2026-01-12 09:00:00', 1, NULL, '');");

            Import("btnImportBH297", f => Set(f, "txtHost", "127.0.0.1"));
            Import("btnImportBH297", f => Set(f, "txtHost", "127.0.0.1")); // a second run adds no voucher twice

            AssertBohao();
            // Unlike the other form, Localizador and Observacion are joined with no space
            // ("L2ok"), and an empty Observacion leaves just "L3"; Usado 1 becomes True, and
            // TiempoCreado becomes CreateTime, printed by Rows in its fixed format.
            Assert.Equal("8.25:V0002:2026-01-11 12:30:00:False:L2ok|3.00:V0003:2026-01-12 09:00:00:True:L3",
                Rows("SELECT Amount, ValeCode, CreateTime, IsUsed, Remark FROM Vale ORDER BY ValeCode"));
        }

        [Fact]
        public void FormImportDensenCopiesTheSqlServerSource()
        {
            // Leche's UnitsInStock is NULL, Tax is stored as a fraction, and the voucher's Cash is
            // negative; each of these is checked below.
            string source = SqlSource(@"
CREATE TABLE dbo.Categories (CategoryID int, CategoryName nvarchar(100));
INSERT INTO dbo.Categories VALUES (1, N'Bebidas'), (2, N'Comida');
CREATE TABLE dbo.Products (ProductID int, BarCode nvarchar(50), UserCode nvarchar(50), ProductName nvarchar(100), PricePurchase money,
  UnitPrice money, UnitPrice2 money, UnitPrice3 money, Tax decimal(10,4), SupplierID int, CategoryID int, UnitsInStock decimal(18,2));
INSERT INTO dbo.Products VALUES (11, N'8410001', N'A1', N'Agua', 0.20, 0.50, 0.45, 0.40, 0.21, 7, 1, 24),
  (12, N'8410002', N'P1', N'Pan', 0.30, 1.20, 1.10, 1.00, 0.10, 7, 2, 0), (13, N'8410003', N'L1', N'Leche', 0.60, 1.10, 1.00, 0.90, 0.10, 7, 1, NULL);
CREATE TABLE dbo.Customers (CustomerID int, CompanyName nvarchar(100), Phone nvarchar(30), Address nvarchar(100), City nvarchar(50), Region nvarchar(50),
  PostalCode nvarchar(20), Country nvarchar(50), TaxNumber nvarchar(30), email nvarchar(100), Discount decimal(10,2), Remark nvarchar(200));
INSERT INTO dbo.Customers VALUES (5, N'Cliente Uno', N'600111222', N'C/ Mayor 1', N'Madrid', N'Madrid', N'28001', N'España', N'B12345678', N'uno@example.com', 5, N'vip');
CREATE TABLE dbo.Suppliers (SupplierID int, CompanyName nvarchar(100), ContactName nvarchar(50), Phone nvarchar(30), Address nvarchar(100),
  City nvarchar(50), Region nvarchar(50), PostalCode nvarchar(20), Remark nvarchar(200));
INSERT INTO dbo.Suppliers VALUES (7, N'Proveedor Siete', N'Ana', N'910000007', N'C/ Sol 7', N'Madrid', N'Madrid', N'28002', N'CIF B7');
CREATE TABLE dbo.Vouchers (VouchersID int, OrderID nvarchar(30), OrderDate datetime, Cash money, Final bit);
INSERT INTO dbo.Vouchers VALUES (1, N'456', '2026-01-12 09:00:00', -12.40, 0);");

            Import("btnImportDensen", f => SourceBoxes(f, source));
            // Changes the imported clients' points between the runs, so the second import must
            // leave Puntos at 7.
            Rows("UPDATE Clients SET Puntos = 7");
            Import("btnImportDensen", f => SourceBoxes(f, source)); // a second run keeps the points and adds no voucher twice

            Assert.Equal("1:Bebidas|2:Comida", Rows("SELECT ClaseID, ClaseName FROM Articuloclase ORDER BY ClaseID"));
            // The source's fractional tax is scaled to a percentage: 0.21 becomes 21.00 and 0.10
            // becomes 10.00.
            Assert.Equal("11:8410001:Agua:1:7:0.20:0.50:0.45:0.40:21.00|12:8410002:Pan:2:7:0.30:1.20:1.10:1.00:10.00|13:8410003:Leche:1:7:0.60:1.10:1.00:0.90:10.00",
                Rows("SELECT ProductID, BarCode, ProductName, CategoryID, SupplierID, PricePurchase, UnitPrice, UnitPrice2, UnitPrice3, Tax FROM Articulo ORDER BY ProductID"));
            // Every product gets a stock row, and both Pan's 0 and Leche's NULL come out as 0.000.
            Assert.Equal("11:24.000|12:0.000|13:0.000", Rows("SELECT ProductID, UnitsInStock FROM Inventario ORDER BY ProductID"));
            Assert.Equal("5:Cliente Uno:B12345678:C/ Mayor 1:28001:Madrid:600111222:uno@example.com:5.00:7.00", Rows("SELECT ClientID, NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Telefono, Email, Descuento, Puntos FROM Clients"));
            // Address is built from Address, PostalCode, City and Region joined by spaces; Remark
            // becomes Note.
            Assert.Equal("7:Proveedor Siete:Ana:C/ Sol 7 28002 Madrid Madrid:CIF B7", Rows("SELECT SupplierID, SupplierName, ContactName, Address, Note FROM Suppliers"));
            // The negative Cash -12.40 is stored as the amount 12.40, OrderID 456 fills both
            // SalesID and ValeCode, and Final 0 gives IsUsed False.
            Assert.Equal("456:12.40:456:False", Rows("SELECT SalesID, Amount, ValeCode, IsUsed FROM Vale"));
        }

        [Fact]
        public void FormImportTCLYCopiesTheSqlServerSource()
        {
            // The same data as the other SQL Server source, spread over this system's tables and
            // short column names; bracketed names allow the '#' in them.
            string source = SqlSource(@"
CREATE TABLE dbo.t_item_lb ([c] int, [lqm] nvarchar(100));
INSERT INTO dbo.t_item_lb VALUES (1, N'Bebidas'), (2, N'Comida');
CREATE TABLE dbo.t_tax_type ([taxseq] int, [taxitembl] decimal(10,2));
INSERT INTO dbo.t_tax_type VALUES (1, 21);
CREATE TABLE dbo.t_item_info ([sx#] int, [tm] nvarchar(50), [other1] nvarchar(50), [na] nvarchar(100), [jj] decimal(18,4), [lsj] decimal(18,2),
  [dj] decimal(18,2), [czk_price] decimal(18,2), [dl] int, [hs] int, [hz] int);
INSERT INTO dbo.t_item_info VALUES (21, N'8410001', N'A1', N'Agua', 0.2, 0.5, 0.45, 0.4, 1, 7, 1), (22, N'8410002', N'P1', N'Pan', 0.3, 1.2, 1.1, 1.0, 2, 7, 1),
  (23, N'8410003', N'L1', N'Leche', 0.6, 1.1, 1.0, 0.9, 1, 7, 1);
CREATE TABLE dbo.t_item_storage ([ks#] int, [yl] decimal(18,2));
INSERT INTO dbo.t_item_storage VALUES (21, 24);
CREATE TABLE dbo.t_vip_info ([h#] int, [hr] nvarchar(100), [ten] nvarchar(30), [dt] nvarchar(100), [z#] nvarchar(30), [Email] nvarchar(100),
  [zkl] decimal(10,2), [sVipMemo] nvarchar(200), [nh#] nvarchar(30));
INSERT INTO dbo.t_vip_info VALUES (5, N'Cliente Uno', N'600111222', N'C/ Mayor 1', N'B12345678', N'uno@example.com', 5, N'vip', N'C001');
CREATE TABLE dbo.t_sys_sup_info ([bx#] int, [mc] nvarchar(100), [lxr] nvarchar(50), [tn] nvarchar(30), [dz] nvarchar(100), [yb] nvarchar(20), [it] nvarchar(200));
INSERT INTO dbo.t_sys_sup_info VALUES (7, N'Proveedor Siete', N'Ana', N'910000007', N'C/ Sol 7', N'28002', N'CIF B7');");

            Import("btnImportTCLY", f => SourceBoxes(f, source));
            Rows("UPDATE Clients SET Puntos = 7");
            Import("btnImportTCLY", f => SourceBoxes(f, source)); // a second run keeps the client's points

            Assert.Equal("1:Bebidas|2:Comida", Rows("SELECT ClaseID, ClaseName FROM Articuloclase ORDER BY ClaseID"));
            // The only tax row holds 21 and every item row has hz 1, and every product comes out
            // with Tax 21.00, Pan included, unlike the other forms.
            Assert.Equal("21:8410001:Agua:1:7:0.20:0.50:0.45:0.40:21.00|22:8410002:Pan:2:7:0.30:1.20:1.10:1.00:21.00|23:8410003:Leche:1:7:0.60:1.10:1.00:0.90:21.00",
                Rows("SELECT ProductID, BarCode, ProductName, CategoryID, SupplierID, PricePurchase, UnitPrice, UnitPrice2, UnitPrice3, Tax FROM Articulo ORDER BY ProductID"));
            // Only item 21 has a t_item_storage row, and it is the only Inventario row, whereas
            // the other SQL Server import gives every product a stock row.
            Assert.Equal("21:24.000", Rows("SELECT ProductID, UnitsInStock FROM Inventario"));
            // Observacion joins a label, the nh# card value C001 and the memo, and contains a ':'
            // itself, so this row string has one more ':' than the query has columns.
            Assert.Equal("5:Cliente Uno:B12345678:600111222:5.00:卡号:C001 vip:7.00", Rows("SELECT ClientID, NombreES, CIF, Telefono, Descuento, Observacion, Puntos FROM Clients"));
            // Here Address joins only dz and yb: "C/ Sol 7 28002".
            Assert.Equal("7:Proveedor Siete:Ana:C/ Sol 7 28002:CIF B7", Rows("SELECT SupplierID, SupplierName, ContactName, Address, Note FROM Suppliers"));
        }

        [Fact]
        public void UnreachableSourceShowsTheFormsMessageAndWritesNothing()
        {
            // Each Run gets one step that clicks Read then Import and closes the form, followed by
            // two Box steps for the message boxes those clicks raise, in that order: the read
            // failure, then the request to read first.
            Run(db.ConnStr, "btnImport", new Action<Form>[] { f =>
                {
                    // Nothing answers at that address, so the read fails instead of reaching the
                    // source.
                    Set(f, "txtHost", "127.0.0.2"); // MariaDB listens on 127.0.0.1 only
                    Click(f, "btnReadCategory");
                    Click(f, "btnImportCategory");
                    f.Close();
                }, Box("读取分类失败"), Box("请先读取分类") });
            Run(db.ConnStr, "btnImportDensen", new Action<Form>[] { f =>
                {
                    SourceBoxes(f, "nosuchdb");
                    // Set after SourceBoxes so it overrides the working server; port 1 on the
                    // local host has no SQL Server.
                    Set(f, "txtServer", "127.0.0.1,1");
                    Click(f, "btnReadProducts");
                    Click(f, "btnImportProducts");
                    f.Close();
                }, Box("读取产品失败"), Box("请先读取产品") });

            // The sum is 0 only if neither form wrote a category or a product.
            Assert.Equal("0", Rows("SELECT (SELECT COUNT(*) FROM Articuloclase) + (SELECT COUNT(*) FROM Articulo)"));
        }

        // ---- source databases ----

        /// <summary>The MySQL source tables both Bohao forms read; supplierId names the products' and suppliers' ID column,
        /// and the supplier's Chinese name is 蔬菜 (BH297's source keeps it as GBK bytes in a latin1 column).</summary>
        static string BohaoTables(string supplierId, string nombreCnType, string nombreCn) => $@"
CREATE TABLE ivatipo (IVAID int PRIMARY KEY, IVA decimal(10,2));
INSERT INTO ivatipo VALUES (1, 21.00), (2, 10.00);
CREATE TABLE articuloclase (ClaseID int PRIMARY KEY, NombreES varchar(100), IVAID int);
INSERT INTO articuloclase VALUES (1, 'Bebidas', 1), (2, 'Comida', 2);
CREATE TABLE articulo (ArticuloID int PRIMARY KEY, CodigoBarra varchar(50), NombreES varchar(200), ClaseID int, PrecioCoste decimal(12,2),
  PrecioDetalle decimal(12,2), PrecioSocio decimal(12,2), PrecioMayor decimal(12,2), {supplierId} int);
INSERT INTO articulo VALUES (101, '8410001', 'Agua', 1, 0.20, 0.50, 0.45, 0.40, 7), (102, '8410002', 'Pan', 2, 0.30, 1.20, 1.10, 1.00, 7),
  (103, '8410003', 'Leche', 1, 0.60, 1.10, 1.00, 0.90, 7);
CREATE TABLE stock (ArticuloID int, stock decimal(12,2));
INSERT INTO stock VALUES (101, 24);
CREATE TABLE cliente (NombreES varchar(200), CIF varchar(50), Domicilio varchar(200), CodigoPostal varchar(20), Poblacion varchar(100),
  Provincia varchar(100), Email varchar(100), Telefono varchar(50), Descuento decimal(5,2));
INSERT INTO cliente VALUES ('Cliente Uno', 'B12345678', 'C/ Mayor 1', '28001', 'Madrid', 'Madrid', 'uno@example.com', '600111222', 5);
CREATE TABLE proveedor ({supplierId} int, NombreES varchar(200), NombreCN {nombreCnType}, CIF varchar(50), Domicilio varchar(200),
  CodigoPostal varchar(20), Poblacion varchar(100), Provincia varchar(100), Email varchar(100), Telefono varchar(50));
INSERT INTO proveedor VALUES (7, 'Proveedor Siete', {nombreCn}, 'B7', 'C/ Sol 7', '28002', 'Madrid', 'Madrid', 'ps@example.com', '910000007');";

        /// <summary>
        /// Checks both Bohao imports: each product's tax comes through its class's IVAID in
        /// ivatipo, so Agua and Leche in class 1 get 21.00 and Pan in class 2 gets 10.00.
        /// </summary>
        void AssertBohao()
        {
            Assert.Equal("1:Bebidas|2:Comida", Rows("SELECT ClaseID, ClaseName FROM Articuloclase ORDER BY ClaseID"));
            Assert.Equal("101:8410001:Agua:1:7:0.20:0.50:0.45:0.40:21.00|102:8410002:Pan:2:7:0.30:1.20:1.10:1.00:10.00|103:8410003:Leche:1:7:0.60:1.10:1.00:0.90:21.00",
                Rows("SELECT BarCode, UserCode, ProductName, CategoryID, SupplierID, PricePurchase, UnitPrice, UnitPrice2, UnitPrice3, Tax FROM Articulo ORDER BY ProductID"));
            // Joined on ProductID and checked by name, and the stock table's single row gives one
            // line.
            Assert.Equal("Agua:24.000", Rows("SELECT a.ProductName, i.UnitsInStock FROM Inventario i JOIN Articulo a ON a.ProductID = i.ProductID"));
            Assert.Equal("Cliente Uno:B12345678:C/ Mayor 1:28001:Madrid:600111222:uno@example.com:5.00", Rows("SELECT NombreES, CIF, Domicilio, CodigoPostal, Poblacion, Telefono, Email, Descuento FROM Clients"));
            // SupplierName adds NombreCN in brackets to NombreES, Note puts "CIF: " before the
            // CIF, and Address joins Domicilio, CodigoPostal, Poblacion and Provincia with spaces.
            Assert.Equal("7:Proveedor Siete (蔬菜):910000007:C/ Sol 7 28002 Madrid Madrid:CIF: B7", Rows("SELECT SupplierID, SupplierName, Phone, Address, Note FROM Suppliers"));
        }

        /// <summary>
        /// Drops and recreates the database, so each run starts from the script alone and not from
        /// a previous run's rows.
        /// </summary>
        static void MySql(string database, string script)
        {
            using (var conn = new MySqlConnection(MySqlRoot))
            {
                conn.Open();
                // The drop, create, USE and the whole script go out as one multi-statement command
                // on a single connection.
                new MySqlCommand($"DROP DATABASE IF EXISTS {database}; CREATE DATABASE {database}; USE {database};" + script, conn).ExecuteNonQuery();
            }
        }

        /// <summary>A new, empty database on the stand-in (CREATE DATABASE through master) holding the script's tables; returns its name.</summary>
        static string SqlSource(string script)
        {
            // A random eight-character suffix gives every call its own new database, so no drop is
            // needed before the script runs.
            string name = "Src" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Created through master because the new database cannot be opened until it exists.
            SqlExec("master", "CREATE DATABASE [" + name + "]");
            SqlExec(name, script);
            return name;
        }

        static void SqlExec(string database, string sql)
        {
            // The source scripts are run as sa on the same server that SourceBoxes points the
            // forms at.
            using (var conn = new SqlConnection("Server=" + SqlServer + ";Database=" + database + ";User Id=sa;Password=Sa12345;"))
            {
                conn.Open();
                new SqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fills the four connection boxes that both SQL Server import forms have.
        /// </summary>
        static void SourceBoxes(Form f, string database)
        {
            Set(f, "txtServer", SqlServer);
            Set(f, "txtDatabase", database);
            Set(f, "txtUser", "sa");
            Set(f, "txtPwd", "Sa12345");
        }

        /// <summary>The POS database's rows: columns joined by ':', rows by '|'.</summary>
        string Rows(string sql)
        {
            // Each row's values are joined with ':', and rows are joined with '|'; an empty result
            // gives an empty string.
            var rows = new List<string>();
            using (var conn = new SqlConnection(db.ConnStr))
            {
                conn.Open();
                using (var r = new SqlCommand(sql, conn).ExecuteReader())
                    while (r.Read())
                        rows.Add(string.Join(":", Enumerable.Range(0, r.FieldCount).Select(i =>
                            r.GetValue(i) is DateTime t ? t.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture))));
            }
            return string.Join("|", rows);
        }

        // ---- driving the form ----

        /// <summary>Opens the import form from FormManager, points it at the source, then clicks each Read and Import button
        /// in the form's order (categories, products, stock, clients, suppliers, vouchers); any message box fails the test.</summary>
        void Import(string managerButton, Action<Form> pointAtSource) => Run(db.ConnStr, managerButton, new Action<Form>[] { f =>
        {
            // The form is pointed at the source before any button is clicked.
            pointAtSource(f);
            // Picks the form's private Button fields named btnRead or btnImport and clicks them in
            // the order reflection lists the fields.
            foreach (var fi in f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(x => x.FieldType == typeof(Button) && (x.Name.StartsWith("btnRead") || x.Name.StartsWith("btnImport"))))
            {
                ((Button)fi.GetValue(f)).PerformClick();
                // Only the Import clicks are checked; a Read click that fails shows up when the
                // Import after it does not report completion.
                if (fi.Name.StartsWith("btnImport")) Assert.Contains("导入完成", Get<Label>(f, "lblStats").Text);
            }
            // Closing the form ends the step, so Run can go on.
            f.Close();
        } });

        /// <summary>
        /// Looks the field up on the object's runtime type, so it reaches the private controls of
        /// any of the import forms.
        /// </summary>
        static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        static void Click(Form f, string button) => Get<Button>(f, button).PerformClick();

        static void Set(Form f, string textBox, string text) => Get<TextBox>(f, textBox).Text = text;

    }
}

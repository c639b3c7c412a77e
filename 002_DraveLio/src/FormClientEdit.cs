/*
 * Shows a fixed-size WinForms dialog that creates or edits one row of the Clients table through
 * plain SqlClient commands, with the whole layout built in code. The constructor builds the
 * controls, fills the country combo, then either reads the row for the given id or applies
 * defaults; each country pick writes a two-letter code into a read-only box, and that code decides
 * whether the IVA and REQ checkboxes may stay enabled and checked. Saving checks the name, the tax
 * id (Spanish rules only) and the REQ rule, resolves whatever the country combo holds, then runs
 * an UPDATE or an INSERT and exposes the resulting id in SavedClientId. The contract button lists
 * ClientWaiver rows in a child dialog and opens a chosen PDF, trying the stored path first and
 * then the same file on a share of the SQL Server host.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Data.SqlClient;

namespace DraveLio
{
    /// <summary>
    /// The caller passes a connection string and an optional id; after ShowDialog it reads
    /// DialogResult (OK only after a successful save) and SavedClientId.
    /// </summary>
    public class FormClientEdit : Form
    {
        // ===== 输入参数 =====
        private readonly String _connStr;
        /// <summary>
        /// Null means "new client": LoadData is skipped, InitDefault runs, the contract button is
        /// disabled and SaveInternal issues an INSERT. A value selects the row for SELECT, UPDATE
        /// and the contract list.
        /// </summary>
        private readonly Int32? _clientId;
        /// <summary>
        /// Null until SaveInternal succeeds; on UPDATE it becomes _clientId, on INSERT it becomes
        /// the SCOPE_IDENTITY result, and it stays null if that scalar comes back null.
        /// </summary>
        public Int32? SavedClientId { get; private set; }
        // ===== 布局常量（关键）=====
        private const Int32 RowH = 32;   // 标签+输入框同一行高度完全一致
        /// <summary>
        /// Labels and inputs are TextH tall inside rows RowH tall, so VCenter pads each input down
        /// by (32 - 24) / 2 = 4 pixels to centre it vertically.
        /// </summary>
        private const Int32 TextH = 24;   // TextBox/ComboBox 统一高度（字体9pt时比较舒服）

        // ===== 主控件=====
        private Panel mainPanel = null!;
        /// <summary>
        /// Both columns come from NewPanelTable and start with zero rows; every AddAligned* helper
        /// appends exactly one row to them.
        /// </summary>
        private TableLayoutPanel leftPanel = null!;
        private TableLayoutPanel rightPanel = null!;

        // 左侧控件
        private TextBox txtNombreES = null!;
        private TextBox txtCIF = null!;
        private TextBox txtDomicilio = null!;
        private TextBox txtCodigoPostal = null!;
        private TextBox txtPoblacion = null!;
        private TextBox txtProvincia = null!;
        /// <summary>
        /// Holds CountryItem objects, so the displayed text is CountryItem.Display; the list is
        /// rebuilt on every keystroke by FilterCountryDropDown.
        /// </summary>
        private ComboBox cbPais = null!;      // 国家（显示西班牙语名）
        private TextBox txtTelefono = null!;
        private TextBox txtEmail = null!;
        private TextBox txtDescuento = null!;

        // 右侧控件
        private TextBox txtCountryCode = null!;      // 国家代码（只读）
        /// <summary>
        /// Shown with a checkbox; when unchecked the birthday is saved as NULL whatever date the
        /// picker shows.
        /// </summary>
        private DateTimePicker dtpCumpleano = null!;
        /// <summary>
        /// Persisted as the SerSocio column even though its caption is the price-2 text.
        /// </summary>
        private CheckBox chkSerSocio = null!;
        private TextBox txtTarjetaSocioID = null!;
        /// <summary>
        /// Masked on screen; loaded from and saved to the ClientPassword column after trimming.
        /// </summary>
        private TextBox txtClientPassword = null!;
        /// <summary>
        /// These three checkboxes form a chain: FacturaConIVA gates PrecioConIVA and
        /// RecargoEquivalencia, RecargoEquivalencia also needs VeriFactuVerificado, and
        /// UpdateTaxByCountryEnabling clears all three when the country is not Spain.
        /// </summary>
        private CheckBox chkFacturaConIVA = null!;
        private CheckBox chkPrecioConIVA = null!;
        private CheckBox chkRecargoEquivalencia = null!;
        private CheckBox chkVeriFactuVerificado = null!;
        /// <summary>
        /// Defaults to checked for new clients and reads as checked when the database column is
        /// NULL.
        /// </summary>
        private CheckBox chkIsActive = null!;
        private TextBox txtObservacion = null!;

        // 底部按钮
        private Button btnContract = null!;
        private Button btnSave = null!;
        private Button btnCancel = null!;

        // ===== 颜色样式（和你全局一致）=====
        private readonly Color _accentColor = Color.FromArgb(52, 199, 89);
        private readonly Color _darkColor = Color.FromArgb(28, 28, 30);
        private readonly Color _whiteColor = Color.White;
        private readonly Color _requiredColor = Color.FromArgb(255, 59, 48);
        private readonly Color _borderColor = Color.FromArgb(229, 229, 234);
        // 字体统一为 9（你改过）
        private readonly Font _fontRegular = new Font("Microsoft Sans Serif", 9);
        private readonly Font _fontMedium = new Font("Microsoft Sans Serif", 10);
        // ===================== 国家下拉：全部国家（显示时按名称排序） =====================
        private static readonly List<CountryItem> CountriesAll = new List<CountryItem>
        {
            // 全球国家（名称切换到西班牙语；代码仍然按国家码）
            new CountryItem { Code = "AF", Name = "Afganistán" },
            new CountryItem { Code = "AL", Name = "Albania" },
            new CountryItem { Code = "DE", Name = "Alemania" },
            new CountryItem { Code = "AD", Name = "Andorra" },
            new CountryItem { Code = "AO", Name = "Angola" },
            new CountryItem { Code = "AI", Name = "Anguila" },
            new CountryItem { Code = "AQ", Name = "Antártida" },
            new CountryItem { Code = "AG", Name = "Antigua y Barbuda" },
            new CountryItem { Code = "SA", Name = "Arabia Saudita" },
            new CountryItem { Code = "DZ", Name = "Argelia" },
            new CountryItem { Code = "AR", Name = "Argentina" },
            new CountryItem { Code = "AM", Name = "Armenia" },
            new CountryItem { Code = "AW", Name = "Aruba" },
            new CountryItem { Code = "AU", Name = "Australia" },
            new CountryItem { Code = "AT", Name = "Austria" },
            new CountryItem { Code = "AZ", Name = "Azerbaiyán" },
            new CountryItem { Code = "BS", Name = "Bahamas" },
            new CountryItem { Code = "BD", Name = "Bangladés" },
            new CountryItem { Code = "BB", Name = "Barbados" },
            new CountryItem { Code = "BH", Name = "Baréin" },
            new CountryItem { Code = "BE", Name = "Bélgica" },
            new CountryItem { Code = "BZ", Name = "Belice" },
            new CountryItem { Code = "BJ", Name = "Benín" },
            new CountryItem { Code = "BM", Name = "Bermudas" },
            new CountryItem { Code = "BY", Name = "Bielorrusia" },
            new CountryItem { Code = "BO", Name = "Bolivia" },
            new CountryItem { Code = "BQ", Name = "Bonaire, San Eustaquio y Saba" },
            new CountryItem { Code = "BA", Name = "Bosnia y Herzegovina" },
            new CountryItem { Code = "BW", Name = "Botsuana" },
            new CountryItem { Code = "BR", Name = "Brasil" },
            new CountryItem { Code = "BN", Name = "Brunéi" },
            new CountryItem { Code = "BG", Name = "Bulgaria" },
            new CountryItem { Code = "BF", Name = "Burkina Faso" },
            new CountryItem { Code = "BI", Name = "Burundi" },
            new CountryItem { Code = "BT", Name = "Bután" },
            new CountryItem { Code = "CV", Name = "Cabo Verde" },
            new CountryItem { Code = "KH", Name = "Camboya" },
            new CountryItem { Code = "CM", Name = "Camerún" },
            new CountryItem { Code = "CA", Name = "Canadá" },
            new CountryItem { Code = "QA", Name = "Catar" },
            new CountryItem { Code = "TD", Name = "Chad" },
            new CountryItem { Code = "CL", Name = "Chile" },
            new CountryItem { Code = "CN", Name = "China" },
            new CountryItem { Code = "CY", Name = "Chipre" },
            new CountryItem { Code = "CO", Name = "Colombia" },
            new CountryItem { Code = "KM", Name = "Comoras" },
            new CountryItem { Code = "CG", Name = "Congo" },
            new CountryItem { Code = "KP", Name = "Corea del Norte" },
            new CountryItem { Code = "KR", Name = "Corea del Sur" },
            new CountryItem { Code = "CI", Name = "Costa de Marfil" },
            new CountryItem { Code = "CR", Name = "Costa Rica" },
            new CountryItem { Code = "HR", Name = "Croacia" },
            new CountryItem { Code = "CU", Name = "Cuba" },
            new CountryItem { Code = "CW", Name = "Curazao" },
            new CountryItem { Code = "DK", Name = "Dinamarca" },
            new CountryItem { Code = "DM", Name = "Dominica" },
            new CountryItem { Code = "EC", Name = "Ecuador" },
            new CountryItem { Code = "EG", Name = "Egipto" },
            new CountryItem { Code = "SV", Name = "El Salvador" },
            new CountryItem { Code = "AE", Name = "Emiratos Árabes Unidos" },
            new CountryItem { Code = "ER", Name = "Eritrea" },
            new CountryItem { Code = "SK", Name = "Eslovaquia" },
            new CountryItem { Code = "SI", Name = "Eslovenia" },
            new CountryItem { Code = "ES", Name = "España" },
            new CountryItem { Code = "US", Name = "Estados Unidos" },
            new CountryItem { Code = "EE", Name = "Estonia" },
            new CountryItem { Code = "SZ", Name = "Esuatini" },
            new CountryItem { Code = "ET", Name = "Etiopía" },
            new CountryItem { Code = "PH", Name = "Filipinas" },
            new CountryItem { Code = "FI", Name = "Finlandia" },
            new CountryItem { Code = "FJ", Name = "Fiyi" },
            new CountryItem { Code = "FR", Name = "Francia" },
            new CountryItem { Code = "GA", Name = "Gabón" },
            new CountryItem { Code = "GM", Name = "Gambia" },
            new CountryItem { Code = "GE", Name = "Georgia" },
            new CountryItem { Code = "GS", Name = "Georgia del Sur e Islas Sandwich del Sur" },
            new CountryItem { Code = "GH", Name = "Ghana" },
            new CountryItem { Code = "GI", Name = "Gibraltar" },
            new CountryItem { Code = "GD", Name = "Granada" },
            new CountryItem { Code = "GR", Name = "Grecia" },
            new CountryItem { Code = "GL", Name = "Groenlandia" },
            new CountryItem { Code = "GP", Name = "Guadalupe" },
            new CountryItem { Code = "GU", Name = "Guam" },
            new CountryItem { Code = "GT", Name = "Guatemala" },
            new CountryItem { Code = "GF", Name = "Guayana Francesa" },
            new CountryItem { Code = "GG", Name = "Guernsey" },
            new CountryItem { Code = "GN", Name = "Guinea" },
            new CountryItem { Code = "GQ", Name = "Guinea Ecuatorial" },
            new CountryItem { Code = "GW", Name = "Guinea-Bisáu" },
            new CountryItem { Code = "GY", Name = "Guyana" },
            new CountryItem { Code = "HT", Name = "Haití" },
            new CountryItem { Code = "HN", Name = "Honduras" },
            new CountryItem { Code = "HK", Name = "Hong Kong" },
            new CountryItem { Code = "HU", Name = "Hungría" },
            new CountryItem { Code = "IN", Name = "India" },
            new CountryItem { Code = "ID", Name = "Indonesia" },
            new CountryItem { Code = "IQ", Name = "Irak" },
            new CountryItem { Code = "IR", Name = "Irán" },
            new CountryItem { Code = "IE", Name = "Irlanda" },
            new CountryItem { Code = "BV", Name = "Isla Bouvet" },
            new CountryItem { Code = "IM", Name = "Isla de Man" },
            new CountryItem { Code = "CX", Name = "Isla de Navidad" },
            new CountryItem { Code = "NF", Name = "Isla Norfolk" },
            new CountryItem { Code = "IS", Name = "Islandia" },
            new CountryItem { Code = "AX", Name = "Islas Åland" },
            new CountryItem { Code = "KY", Name = "Islas Caimán" },
            new CountryItem { Code = "CC", Name = "Islas Cocos" },
            new CountryItem { Code = "CK", Name = "Islas Cook" },
            new CountryItem { Code = "FO", Name = "Islas Feroe" },
            new CountryItem { Code = "HM", Name = "Islas Heard y McDonald" },
            new CountryItem { Code = "FK", Name = "Islas Malvinas" },
            new CountryItem { Code = "MP", Name = "Islas Marianas del Norte" },
            new CountryItem { Code = "MH", Name = "Islas Marshall" },
            new CountryItem { Code = "PN", Name = "Islas Pitcairn" },
            new CountryItem { Code = "SB", Name = "Islas Salomón" },
            new CountryItem { Code = "TC", Name = "Islas Turcas y Caicos" },
            new CountryItem { Code = "UM", Name = "Islas Ultramarinas Menores de Estados Unidos" },
            new CountryItem { Code = "VG", Name = "Islas Vírgenes Británicas" },
            new CountryItem { Code = "VI", Name = "Islas Vírgenes de Estados Unidos" },
            new CountryItem { Code = "IL", Name = "Israel" },
            new CountryItem { Code = "IT", Name = "Italia" },
            new CountryItem { Code = "JM", Name = "Jamaica" },
            new CountryItem { Code = "JP", Name = "Japón" },
            new CountryItem { Code = "JE", Name = "Jersey" },
            new CountryItem { Code = "JO", Name = "Jordania" },
            new CountryItem { Code = "KZ", Name = "Kazajistán" },
            new CountryItem { Code = "KE", Name = "Kenia" },
            new CountryItem { Code = "KG", Name = "Kirguistán" },
            new CountryItem { Code = "KI", Name = "Kiribati" },
            new CountryItem { Code = "KW", Name = "Kuwait" },
            new CountryItem { Code = "LA", Name = "Laos" },
            new CountryItem { Code = "LS", Name = "Lesoto" },
            new CountryItem { Code = "LV", Name = "Letonia" },
            new CountryItem { Code = "LB", Name = "Líbano" },
            new CountryItem { Code = "LR", Name = "Liberia" },
            new CountryItem { Code = "LY", Name = "Libia" },
            new CountryItem { Code = "LI", Name = "Liechtenstein" },
            new CountryItem { Code = "LT", Name = "Lituania" },
            new CountryItem { Code = "LU", Name = "Luxemburgo" },
            new CountryItem { Code = "MO", Name = "Macao" },
            new CountryItem { Code = "MK", Name = "Macedonia del Norte" },
            new CountryItem { Code = "MG", Name = "Madagascar" },
            new CountryItem { Code = "MY", Name = "Malasia" },
            new CountryItem { Code = "MW", Name = "Malaui" },
            new CountryItem { Code = "MV", Name = "Maldivas" },
            new CountryItem { Code = "ML", Name = "Malí" },
            new CountryItem { Code = "MT", Name = "Malta" },
            new CountryItem { Code = "MA", Name = "Marruecos" },
            new CountryItem { Code = "MQ", Name = "Martinica" },
            new CountryItem { Code = "MU", Name = "Mauricio" },
            new CountryItem { Code = "MR", Name = "Mauritania" },
            new CountryItem { Code = "YT", Name = "Mayotte" },
            new CountryItem { Code = "MX", Name = "México" },
            new CountryItem { Code = "FM", Name = "Micronesia" },
            new CountryItem { Code = "MD", Name = "Moldavia" },
            new CountryItem { Code = "MC", Name = "Mónaco" },
            new CountryItem { Code = "MN", Name = "Mongolia" },
            new CountryItem { Code = "ME", Name = "Montenegro" },
            new CountryItem { Code = "MS", Name = "Montserrat" },
            new CountryItem { Code = "MZ", Name = "Mozambique" },
            new CountryItem { Code = "MM", Name = "Myanmar" },
            new CountryItem { Code = "NA", Name = "Namibia" },
            new CountryItem { Code = "NR", Name = "Nauru" },
            new CountryItem { Code = "NP", Name = "Nepal" },
            new CountryItem { Code = "NI", Name = "Nicaragua" },
            new CountryItem { Code = "NE", Name = "Níger" },
            new CountryItem { Code = "NG", Name = "Nigeria" },
            new CountryItem { Code = "NU", Name = "Niue" },
            new CountryItem { Code = "NO", Name = "Noruega" },
            new CountryItem { Code = "NC", Name = "Nueva Caledonia" },
            new CountryItem { Code = "NZ", Name = "Nueva Zelanda" },
            new CountryItem { Code = "OM", Name = "Omán" },
            new CountryItem { Code = "NL", Name = "Países Bajos" },
            new CountryItem { Code = "PK", Name = "Pakistán" },
            new CountryItem { Code = "PW", Name = "Palaos" },
            new CountryItem { Code = "PS", Name = "Palestina" },
            new CountryItem { Code = "PA", Name = "Panamá" },
            new CountryItem { Code = "PG", Name = "Papúa Nueva Guinea" },
            new CountryItem { Code = "PY", Name = "Paraguay" },
            new CountryItem { Code = "PE", Name = "Perú" },
            new CountryItem { Code = "PF", Name = "Polinesia Francesa" },
            new CountryItem { Code = "PL", Name = "Polonia" },
            new CountryItem { Code = "PT", Name = "Portugal" },
            new CountryItem { Code = "PR", Name = "Puerto Rico" },
            new CountryItem { Code = "GB", Name = "Reino Unido" },
            new CountryItem { Code = "CF", Name = "República Centroafricana" },
            new CountryItem { Code = "CZ", Name = "República Checa" },
            new CountryItem { Code = "CD", Name = "República Democrática del Congo" },
            new CountryItem { Code = "DO", Name = "República Dominicana" },
            new CountryItem { Code = "RE", Name = "Reunión" },
            new CountryItem { Code = "RW", Name = "Ruanda" },
            new CountryItem { Code = "RO", Name = "Rumanía" },
            new CountryItem { Code = "RU", Name = "Rusia" },
            new CountryItem { Code = "EH", Name = "Sahara Occidental" },
            new CountryItem { Code = "AS", Name = "Samoa Americana" },
            new CountryItem { Code = "WS", Name = "Samoa" },
            new CountryItem { Code = "BL", Name = "San Bartolomé" },
            new CountryItem { Code = "KN", Name = "San Cristóbal y Nieves" },
            new CountryItem { Code = "SM", Name = "San Marino" },
            new CountryItem { Code = "MF", Name = "San Martín" },
            new CountryItem { Code = "PM", Name = "San Pedro y Miquelón" },
            new CountryItem { Code = "VC", Name = "San Vicente y las Granadinas" },
            new CountryItem { Code = "SH", Name = "Santa Elena, Ascensión y Tristán de Acuña" },
            new CountryItem { Code = "LC", Name = "Santa Lucía" },
            new CountryItem { Code = "ST", Name = "Santo Tomé y Príncipe" },
            new CountryItem { Code = "SN", Name = "Senegal" },
            new CountryItem { Code = "RS", Name = "Serbia" },
            new CountryItem { Code = "SC", Name = "Seychelles" },
            new CountryItem { Code = "SL", Name = "Sierra Leona" },
            new CountryItem { Code = "SG", Name = "Singapur" },
            new CountryItem { Code = "SX", Name = "Sint Maarten" },
            new CountryItem { Code = "SY", Name = "Siria" },
            new CountryItem { Code = "SO", Name = "Somalia" },
            new CountryItem { Code = "LK", Name = "Sri Lanka" },
            new CountryItem { Code = "ZA", Name = "Sudáfrica" },
            new CountryItem { Code = "SD", Name = "Sudán" },
            new CountryItem { Code = "SS", Name = "Sudán del Sur" },
            new CountryItem { Code = "SE", Name = "Suecia" },
            new CountryItem { Code = "CH", Name = "Suiza" },
            new CountryItem { Code = "SR", Name = "Surinam" },
            new CountryItem { Code = "SJ", Name = "Svalbard y Jan Mayen" },
            new CountryItem { Code = "TH", Name = "Tailandia" },
            new CountryItem { Code = "TW", Name = "Taiwán" },
            new CountryItem { Code = "TZ", Name = "Tanzania" },
            new CountryItem { Code = "TJ", Name = "Tayikistán" },
            new CountryItem { Code = "IO", Name = "Territorio Británico del Océano Índico" },
            new CountryItem { Code = "TF", Name = "Territorios Australes Franceses" },
            new CountryItem { Code = "TL", Name = "Timor Oriental" },
            new CountryItem { Code = "TG", Name = "Togo" },
            new CountryItem { Code = "TK", Name = "Tokelau" },
            new CountryItem { Code = "TO", Name = "Tonga" },
            new CountryItem { Code = "TT", Name = "Trinidad y Tobago" },
            new CountryItem { Code = "TN", Name = "Túnez" },
            new CountryItem { Code = "TM", Name = "Turkmenistán" },
            new CountryItem { Code = "TR", Name = "Turquía" },
            new CountryItem { Code = "TV", Name = "Tuvalu" },
            new CountryItem { Code = "UA", Name = "Ucrania" },
            new CountryItem { Code = "UG", Name = "Uganda" },
            new CountryItem { Code = "UY", Name = "Uruguay" },
            new CountryItem { Code = "UZ", Name = "Uzbekistán" },
            new CountryItem { Code = "VU", Name = "Vanuatu" },
            new CountryItem { Code = "VA", Name = "Vaticano" },
            new CountryItem { Code = "VE", Name = "Venezuela" },
            new CountryItem { Code = "VN", Name = "Vietnam" },
            new CountryItem { Code = "WF", Name = "Wallis y Futuna" },
            new CountryItem { Code = "YE", Name = "Yemen" },
            new CountryItem { Code = "DJ", Name = "Yibuti" },
            new CountryItem { Code = "ZM", Name = "Zambia" },
            new CountryItem { Code = "ZW", Name = "Zimbabue" },
            new CountryItem { Code = "XK", Name = "Kosovo" },
        };

        // 当前筛选用的国家列表（内存中保存全量列表，避免重复查询）
        private List<CountryItem> _countryMaster = null!;

        // 防止 TextUpdate/DropDown 相互触发导致重复刷新
        private bool _countryFiltering = false;

        // 多语言文本
        private static String TT(String key, String fallback)
        {
            // Every caption goes through Lang.TMulti with a key and the fallback text written here
            // in the code.
            return Lang.TMulti(key, fallback);
        }
        // ===============================================================
        // 构造：新增 / 编辑
        // ===============================================================
        public FormClientEdit(String connStr, Int32? clientId)
        {
            // Mode is fixed for the dialog's lifetime: _clientId is readonly, so a new client
            // saved here stays "new" inside this instance.
            _connStr = connStr;
            _clientId = clientId;
            SavedClientId = null;
            // Fixed border with maximize and minimize disabled, so the 1000×560 layout built below
            // is the only size the form has.
            this.Size = new Size(1000, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = _whiteColor;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Lets FormClientEdit_KeyDown see Esc and Ctrl+S before the focused text box or combo
            // handles them.
            this.KeyPreview = true;
            // Title text depends only on whether an id was passed, not on whether the row exists.
            this.Text = _clientId.HasValue ? TT("client_edit_001", "编辑客户") : TT("client_edit_002", "新增客户");
            // Order matters: InitializeUI creates cbPais, txtCountryCode and the tax checkboxes,
            // InitCountriesFixed needs cbPais, and both LoadData and InitDefault select a country
            // through the list that InitCountriesFixed builds.
            InitializeUI();
            InitCountriesFixed();
            // Edit mode fills fields from the database; add mode applies InitDefault, which also
            // preselects Spain.
            if (_clientId.HasValue)
            {
                LoadData();
            }
            else
            {
                InitDefault();
            }
            // The icon is built from the logo bytes held in the project resources.
            this.Icon = new Icon(new MemoryStream(global::DraveLio.Properties.Resources.logo));
            // KeyDown 绑定
            this.KeyDown += FormClientEdit_KeyDown;
        }
        // ===== 业务联动：控制复选框可用性 =====
        private void UpdateTaxOptionEnabling()
        {
            // 必须先勾“发票要求带VAT”才允许改
            Boolean on = chkFacturaConIVA.Checked;
            // When IVA invoicing is off, both dependent options are disabled and cleared, so a
            // saved row never has PrecioConIVA or REQ set without FacturaConIVA.
            chkPrecioConIVA.Enabled = on;
            if (!on) chkPrecioConIVA.Checked = false;
            chkRecargoEquivalencia.Enabled = on;
            if (!on) chkRecargoEquivalencia.Checked = false;
        }
        /// <summary>
        /// REQ stays enabled only when both "invoice required" and IVA are checked; in every paired
        /// call it runs after UpdateTaxOptionEnabling, so its result is the one that decides REQ.
        /// Example: IVA on and invoice off leaves REQ disabled and unchecked.
        /// </summary>
        private void UpdateInvoiceVerificationEnabling()
        {
            Boolean on = chkVeriFactuVerificado.Checked && chkFacturaConIVA.Checked;
            chkRecargoEquivalencia.Enabled = on;
            if (!on) chkRecargoEquivalencia.Checked = false;
        }
        
        /// <summary>
        /// Country gate for the tax options, driven by txtCountryCode through IsSpain; it is called
        /// after every country pick and at the end of LoadData, InitDefault and Load, so a
        /// non-Spanish code always ends with all three tax boxes cleared.
        /// </summary>
        private void UpdateTaxByCountryEnabling()
        {
            // Disabling alone would keep old checks, so the checkboxes are also unchecked here;
            // their CheckedChanged handlers fire and rerun the other enabling rules on the cleared
            // state.
            if (!IsSpain())
            {
                // 非西班牙：强制不显示税项（直接禁用并清空）
                chkFacturaConIVA.Enabled = false;
                chkPrecioConIVA.Enabled = false;
                chkRecargoEquivalencia.Enabled = false;

                chkFacturaConIVA.Checked = false;
                chkPrecioConIVA.Checked = false;
                chkRecargoEquivalencia.Checked = false;
                return;
            }

            // 西班牙：允许勾选，但 RE 需要 VAT 规则
            chkFacturaConIVA.Enabled = true;

            // 这两行是你原来已有的联动逻辑
            UpdateTaxOptionEnabling();
            // Runs the IVA rule and then the invoice rule, so for Spain the final enabled state is
            // PrecioConIVA following IVA and REQ needing IVA plus invoice.
            UpdateInvoiceVerificationEnabling();


        }
        /// <summary>
        /// Reads the read-only code box rather than the combo text, so it depends on a country
        /// having been resolved; an empty code (no match yet) counts as not Spain.
        /// </summary>
        private Boolean IsSpain()
        {
            String code = (txtCountryCode.Text ?? "").Trim();
            return String.Equals(code, "ES", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Trims, upper-cases with the invariant culture and keeps only letters and digits.
        /// Example: " b-12.345 678 " becomes "B12345678"; null or whitespace becomes "".
        /// </summary>
        private static String NormalizeTaxIdBasic(String? s)
        {
            if (String.IsNullOrWhiteSpace(s)) return "";
            s = s.Trim().ToUpperInvariant();
            // 只保留 A-Z0-9（去空格、横线、点）
            return new String(s.Where(char.IsLetterOrDigit).ToArray());
        }
        /// <summary>
        /// Returns true when the tax id may be kept; it runs on every Leave of txtCIF with a
        /// message and again inside SaveInternal, where false stops the save.
        /// </summary>
        private Boolean ValidateTaxIdOnLeave(Boolean showMessage)
        {
            // ✅ 只有西班牙才验证长度为9
            if (!IsSpain())
                return true;

            // Non-Spanish clients skip both normalization and the checks, so their tax id is saved
            // as typed (only trimmed).
            String raw = txtCIF.Text ?? "";
            // The cleaned value is written back only when it differs, so a tax id that is already
            // clean does not raise another TextChanged.
            String norm = NormalizeTaxIdBasic(raw);

            // ✅ 自动把 txtCIF 改成“去符号后的纯净内容”
            if (!String.Equals(raw, norm, StringComparison.Ordinal))
                txtCIF.Text = norm;

            // An empty tax id is allowed; only a non-empty one must pass the length and digit
            // rules.
            if (String.IsNullOrEmpty(norm))
                return true;

            // ① 长度必须 ≤ 9（这道固定不变）
            if (norm.Length > 9)
            {
                // Counted after cleaning, so "B-1234567-8" (9 characters once cleaned) passes,
                // while "B123456789" (10) fails.
                if (showMessage)
                {
                    MessageBox.Show(
                        TT("client_edit_msg_001", "西班牙 CIF/NIE 长度不能超过 9 位。如果是国外客户，请先选择国家！"),
                        TT("client_edit_title_tip", TT("client_edit_title_tip", "提示")),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
                // Focus is queued with BeginInvoke so it runs after the current Leave event
                // finishes, and the caret is placed after the last character.
                BeginInvoke(new Action(() =>
                {
                    txtCIF.Focus();
                    txtCIF.SelectionStart = txtCIF.TextLength;
                }));
                return false;
            }

            // ② 必须包含数字（避免全是字母）
            if (!norm.Any(char.IsDigit))
            {
                // A cleaned value with no digit, such as "ABCDEF", is refused; the same refocus
                // sequence is queued.
                if (showMessage)
                {
                    MessageBox.Show(
                        TT("client_edit_msg_002", "CIF/NIE 至少应包含数字。"),
                        TT("client_edit_title_tip", TT("client_edit_title_tip", "提示")),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
                BeginInvoke(new Action(() =>
                {
                    txtCIF.Focus();
                    txtCIF.SelectionStart = txtCIF.TextLength;
                }));
                return false;
            }

            // Reached only for Spain with a non-empty cleaned id of at most 9 characters
            // containing at least one digit.
            return true;
        }
        // ===================== 初始化国家列表：去重 + 按名称排序 =====================
        private void InitCountriesFixed()
        {
            // 1) 去重（按 Code 去重）
            _countryMaster = CountriesAll
                .GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // 2) 放入 ComboBox
            cbPais.BeginUpdate();
            // _countryMaster was built just above: duplicate codes keep their first entry and the
            // rest are sorted by Spanish name in the current culture, so an entry placed last in
            // CountriesAll still lands in alphabetical position. The combo is filled from this
            // sorted list, which later filtering and code or name lookups also use.
            cbPais.Items.Clear();
            foreach (var c in _countryMaster)
                cbPais.Items.Add(c);
            cbPais.EndUpdate();

            // 3) 关键：可编辑下拉
            cbPais.DropDownStyle = ComboBoxStyle.DropDown;

            // 4) 关键：禁止自动补全接管（否则模糊筛选会被系统强行填满导致“输入被锁”）
            cbPais.AutoCompleteMode = AutoCompleteMode.None;
            // With auto-complete off, the typed text is left to FilterCountryDropDown alone
            // instead of being completed by the system.
            cbPais.AutoCompleteSource = AutoCompleteSource.None;

            // 5) 关键：打字时边输边筛（限制 DroppedDown 闪烁是常见手感）
            cbPais.TextUpdate += (s, e) => FilterCountryDropDown();

            // 6) 选择确认时，写回 CountryCode
            cbPais.SelectionChangeCommitted += (s, e) => ApplySelectedCountryToCode();
            // Both events are wired, so a user pick and a programmatic SelectedItem assignment
            // both write the code and rerun the tax gate; ApplySelectedCountryToCode ignores a
            // null selection such as the one left after the item list is cleared.
            cbPais.SelectedIndexChanged += (s, e) => ApplySelectedCountryToCode();

            // 7) 失焦时解析输入（2位码/名称）
            cbPais.Leave += (s, e) => ResolveCountryTextAndApply();
        }

        // ===================== Combo：输入筛选 =====================
        private void FilterCountryDropDown()
        {
            // Guards against re-entry: clearing Items and writing Text inside this method can
            // raise combo events that would call it again.
            if (_countryFiltering) return;
            _countryFiltering = true;

            try
            {
                // Read before the list is rebuilt, because rebuilding can clear the combo text.
                String typed = cbPais.Text ?? "";

                // 关键：先把光标位置记住
                Int32 caret = cbPais.SelectionStart;

                // 1) 计算过滤后的集合
                List<CountryItem> filtered = String.IsNullOrWhiteSpace(typed)
                    ? _countryMaster
                    : _countryMaster.Where(c =>
                           c.Name.IndexOf(typed, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                           c.Code.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0 ||
                           c.Display.IndexOf(typed, StringComparison.CurrentCultureIgnoreCase) >= 0
                       ).ToList();

                // 2) 刷新下拉项（注意：Items 变了，Windows/WinForms 可能会把 Text 清空）
                cbPais.BeginUpdate();
                // The visible list is replaced, while _countryMaster keeps the full set, so
                // deleting characters widens the result again.
                cbPais.Items.Clear();
                foreach (var c in filtered)
                    cbPais.Items.Add(c);
                cbPais.EndUpdate();

                // 3) 关键：刷新后立刻把输入文字写回去（这样才不会被丢）
                cbPais.Text = typed;

                // 4) 关键：把光标放回“你正在输入的位置”，并且取消选中高亮！
                cbPais.SelectionStart = caret;
                // Collapses the selection so the next keystroke inserts at the caret instead of
                // replacing highlighted text.
                cbPais.SelectionLength = 0;

                // 5) 展开下拉
                cbPais.DroppedDown = true;

                // 6) 美观：输入框显示 I 型光标（仅外观细节）
                cbPais.Cursor = Cursors.IBeam;
            }
            finally
            {
                // Reset in finally so an exception during filtering does not leave every later
                // keystroke ignored.
                _countryFiltering = false;
            }
        }

        // ===================== Combo：选择确认 -> 写 CountryCode =====================
        private void ApplySelectedCountryToCode()
        {
            // Only a real CountryItem selection changes the code; free text is handled by
            // ResolveCountryTextAndApply on Leave and before saving.
            if (cbPais.SelectedItem is CountryItem ci)
            {
                txtCountryCode.Text = ci.Code;
                // ✅ 国家变更后立即决定税项是否允许/是否清空
                UpdateTaxByCountryEnabling();
            }
        }

        // ===================== Combo：失焦时解析输入（2位码/名称） -> 写 CountryCode =====================
        private void ResolveCountryTextAndApply()
        {
            // Turns free text into a country selection, trying three forms in order: the "(XX)
            // Name" format produced by Display, a bare two-letter code, then a name. Text that
            // matches nothing leaves the previous code and selection unchanged.
            String typed = (cbPais.Text ?? "").Trim();
            if (String.IsNullOrEmpty(typed))
                return;

            // 支持输入：ES / España(es) / (ES) 这种你保存过的格式
            if (typed.StartsWith("("))
            {
                // For "(ES) España" the closing bracket is at index 3, so the text between index 1
                // and 3 is "ES".
                Int32 p = typed.IndexOf(")");
                if (p > 1)
                {
                    String inside = typed.Substring(1, p - 1).Trim().ToUpperInvariant();
                    // Only a two-character code inside the brackets is used; "(E) Foo" falls
                    // through to the later rules.
                    if (inside.Length == 2)
                    {
                        SelectCountryByCode(inside);
                        return;
                    }
                }
            }

            // 直接输入 2 位码
            if (typed.Length == 2 && typed.All(char.IsLetter))
            {
                // Two letters are always treated as a code, so "es" selects España and never a
                // name match.
                SelectCountryByCode(typed.ToUpperInvariant());
                return;
            }

            // 输入国家名称（全匹配优先，再模糊）
            SelectCountryByName(typed);
        }

        private void SelectCountryByCode(String code)
        {
            // Looks up _countryMaster rather than the combo items, so a code is found even while
            // the list is filtered; an unknown code changes nothing.
            CountryItem? hit = _countryMaster.FirstOrDefault(x => String.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
            if (hit == null) return;

            // Setting SelectedItem also fires SelectedIndexChanged, which writes the code and runs
            // the tax gate once; the explicit lines after it repeat that work.
            cbPais.Text = hit.Display;
            cbPais.SelectedItem = hit;
            txtCountryCode.Text = hit.Code;
            //  非 España -> 强制取消 IVA 和相关选项
            UpdateTaxByCountryEnabling();
        }

        /// <summary>
        /// Exact name match first, then the first name containing the text, in alphabetical order.
        /// Example: "guinea" matches "Guinea" exactly, while "guin" also ends on "Guinea" because
        /// it sorts before "Guinea Ecuatorial" and "Papúa Nueva Guinea".
        /// </summary>
        private void SelectCountryByName(String name)
        {
            // 先全匹配
            CountryItem? exact = _countryMaster.FirstOrDefault(x =>
                String.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase));

            if (exact != null)
            {
                cbPais.Text = exact.Display;
                cbPais.SelectedItem = exact;
                txtCountryCode.Text = exact.Code;
                //  非 España -> 强制取消 IVA 和相关选项
                UpdateTaxByCountryEnabling();
                return;
            }

            // 再取包含匹配的第一个
            CountryItem? fuzzy = _countryMaster.FirstOrDefault(x =>
                x.Name.IndexOf(name, StringComparison.CurrentCultureIgnoreCase) >= 0);

            // Codes and Display text are not searched here; no hit leaves the combo and code
            // untouched.
            if (fuzzy != null)
            {
                cbPais.Text = fuzzy.Display;
                cbPais.SelectedItem = fuzzy;
                txtCountryCode.Text = fuzzy.Code;
                //  非 España -> 强制取消 IVA 和相关选项
                UpdateTaxByCountryEnabling();
            }
        }

        /// <summary>
        /// 把单个输入控件包进一个“统一高度”的容器里：保证标签和输入框视觉上同一行，并且高度完全一致
        /// </summary>
        private Control VCenter(Control inner, Int32 innerHeight)
        {
            // Wraps one control in a full-cell panel whose top padding centres it in RowH.
            // Examples: a 24-pixel input gets 4 pixels, a checkbox passed as 18 gets 7, the
            // two-checkbox flow passed as 20 gets 6; Math.Max keeps the padding at 0 for anything
            // taller than RowH.
            Panel p = new Panel
            {
                Dock = DockStyle.Fill,          // 填满 RowH
                Margin = Padding.Empty,
                Padding = new Padding(0, Math.Max(0, (RowH - innerHeight) / 2), 0, 0),
                BackColor = _whiteColor
            };

            // Docked to the top so the inner control keeps its own height below the padding
            // instead of stretching to the full row.
            inner.Dock = DockStyle.Top;
            p.Controls.Add(inner);

            return p;
        }
        
        /// <summary>
        /// Two columns split 35/65 between label and input; AutoScroll adds a scrollbar if the
        /// appended rows outgrow the column.
        /// </summary>
        private TableLayoutPanel NewPanelTable(Padding margin)
        {
            TableLayoutPanel t = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,               // ✅ Label + Input
                BackColor = _whiteColor,
                Padding = new Padding(10),
                Margin = margin,
                AutoScroll = true,
                RowCount = 0                   // ✅ 注意：这里不能预置为 10/14，否则会多出 4 行
            };

            // Percent widths let both columns scale with the half of the form each panel occupies.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            return t;
        }

        /// <summary>
        /// Appends one row: adds a fixed RowH row style, grows RowCount to rowIndex + 1, places the
        /// label in column 0 and the text box in column 1, then advances rowIndex. Each panel must
        /// use one counter that starts at 0 so row styles and cell positions stay in step.
        /// </summary>
        private void AddAlignedTextRow(TableLayoutPanel panel, String labelText, ref Int32 rowIndex, out TextBox tb, Boolean isRequired = false)
        {
            // Row styles are added one per row, so style index i always belongs to row i.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, RowH));
            panel.RowCount = rowIndex + 1;

            Label lbl = new Label
            {
                Text = labelText,
                Font = isRequired ? new Font(_fontMedium, FontStyle.Bold) : _fontMedium,
                ForeColor = isRequired ? _requiredColor : _darkColor,
                AutoSize = false,                 // ✅ 避免 Fill 后 AutoSize=true 被覆盖导致高度不一致
                Height = TextH,                // ✅ Label 高度统一(关键)
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            // Returned through out so the caller can store it in its field; Height follows TextH
            // so inputs line up with the labels.
            tb = new TextBox
            {
                Font = _fontRegular,
                Height = TextH,                // ✅ 输入框高度统一(关键)
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = _whiteColor,
                ForeColor = _darkColor,
                Margin = Padding.Empty
            };

            // Both cells are wrapped by VCenter so label and input share the same top offset
            // inside the row.
            panel.Controls.Add(VCenter(lbl, TextH), 0, rowIndex);
            panel.Controls.Add(VCenter(tb, TextH), 1, rowIndex);
            rowIndex++;
        }

        /// <summary>
        /// Same row layout as the text row but with a combo and no required styling; its drop-down
        /// style is set later in InitCountriesFixed.
        /// </summary>
        private void AddAlignedComboRow(TableLayoutPanel panel, String labelText, ref Int32 rowIndex, out ComboBox cb)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, RowH));
            panel.RowCount = rowIndex + 1;

            Label lbl = new Label
            {
                Text = labelText,
                Font = _fontMedium,
                ForeColor = _darkColor,
                AutoSize = false,                 // ✅ 避免 Fill 后 AutoSize=true 被覆盖导致高度不一致
                Height = TextH,                // ✅ Label 高度统一(关键)
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            cb = new ComboBox
            {
                Font = _fontRegular,
                Height = TextH,                // ✅ 下拉框高度统一(关键)
                Margin = Padding.Empty
            };

            panel.Controls.Add(VCenter(lbl, TextH), 0, rowIndex);
            panel.Controls.Add(VCenter(cb, TextH), 1, rowIndex);
            rowIndex++;
        }

        /// <summary>
        /// Same row layout with a short-format date picker; ShowCheckBox gives it the "no date"
        /// state that SaveInternal turns into NULL.
        /// </summary>
        private void AddAlignedDateRow(TableLayoutPanel panel, String labelText, ref Int32 rowIndex, out DateTimePicker dtp)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, RowH));
            panel.RowCount = rowIndex + 1;

            Label lbl = new Label
            {
                Text = labelText,
                Font = _fontMedium,
                ForeColor = _darkColor,
                AutoSize = false,                 // ✅ 避免 Fill 后 AutoSize=true 被覆盖导致高度不一致
                Height = TextH,                // ✅ Label 高度统一(关键)
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            // Created with the picker's default value; InitDefault and LoadData overwrite it
            // before the form is shown.
            dtp = new DateTimePicker
            {
                Font = _fontRegular,
                Format = DateTimePickerFormat.Short,
                ShowCheckBox = true,
                Height = TextH,
                Margin = Padding.Empty
            };

            panel.Controls.Add(VCenter(lbl, TextH), 0, rowIndex);
            panel.Controls.Add(VCenter(dtp, TextH), 1, rowIndex);
            rowIndex++;
        }

        /// <summary>
        /// The caption lives in the label, so the checkbox itself has no text; isRequired only
        /// changes the label's font and colour.
        /// </summary>
        private void AddAlignedCheckRow(TableLayoutPanel panel, String labelText, ref Int32 rowIndex, out CheckBox chk, Boolean defaultChecked = false, Boolean isRequired = false)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, RowH));
            panel.RowCount = rowIndex + 1;

            Label lbl = new Label
            {
                Text = labelText,
                Font = isRequired ? new Font(_fontMedium, FontStyle.Bold) : _fontMedium,
                ForeColor = isRequired ? _requiredColor : _darkColor,
                AutoSize = false,                 // ✅ 避免 Fill 后 AutoSize=true 被覆盖导致高度不一致
                Height = TextH,                // ✅ Label 高度统一(关键)
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            // AutoSize keeps the box at its natural size; VCenter is given 18 as its height to
            // centre it.
            chk = new CheckBox
            {
                Checked = defaultChecked,
                AutoSize = true,
                Font = _fontMedium,
                ForeColor = _darkColor,
                Margin = Padding.Empty
            };

            panel.Controls.Add(VCenter(lbl, TextH), 0, rowIndex);
            // 复选框固定高度（WinForms 默认也是 18 左右）
            panel.Controls.Add(VCenter(chk, 18), 1, rowIndex);
            rowIndex++;
        }

        /// <summary>
        /// Like the check row, but the input cell holds two captioned checkboxes side by side.
        /// </summary>
        private void AddAlignedTwoChecksRow(
            TableLayoutPanel panel,
            String labelText,
            ref Int32 rowIndex,
            out CheckBox cb1, String cb1Text,
            out CheckBox cb2, String cb2Text)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, RowH));
            panel.RowCount = rowIndex + 1;

            Label lbl = new Label
            {
                Text = labelText,
                Font = _fontMedium,
                ForeColor = _darkColor,
                AutoSize = false,                 // ✅ 避免 Fill 后 AutoSize=true 被覆盖导致高度不一致
                Height = TextH,                // ✅ Label 高度统一(关键)
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            // The right margin of 14 pixels separates the first checkbox from the second inside
            // the flow.
            cb1 = new CheckBox
            {
                Text = cb1Text,
                AutoSize = true,
                Font = _fontMedium,
                ForeColor = _darkColor,
                Margin = new Padding(0, 0, 14, 0)
            };

            cb2 = new CheckBox
            {
                Text = cb2Text,
                AutoSize = true,
                Font = _fontMedium,
                ForeColor = _darkColor,
                Margin = Padding.Empty
            };

            // WrapContents is off so both checkboxes stay on one line even if the cell is narrow.
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = _whiteColor
            };
            flow.Controls.Add(cb1);
            flow.Controls.Add(cb2);

            panel.Controls.Add(VCenter(lbl, TextH), 0, rowIndex);
            // ✅ 容器高度用 20（刚好够一行复选框的基本高度）
            panel.Controls.Add(VCenter(flow, 20), 1, rowIndex);
            rowIndex++;
        }
        // ===== UI 初始化 =====
        private void InitializeUI()
        {
            // 主面板
            mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = _whiteColor,
                Padding = new Padding(10)
            };
            // The main panel fills the form; everything else is nested in the table below it.
            this.Controls.Add(mainPanel);

            // 整体表格布局：左右两列 + 底部按钮
            TableLayoutPanel rootTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = _whiteColor
            };
            // Two equal columns for the left and right field panels on the first row.
            rootTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            rootTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            rootTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The first row takes all remaining height; the second is fixed at 90 pixels for the
            // warning line and the buttons.
            rootTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            mainPanel.Controls.Add(rootTable);
            // 左右列
            leftPanel = NewPanelTable(new Padding(10, 10, 5, 10));
            // The margins leave 5 pixels on each inner edge, so the gap between the two columns
            // totals 10.
            rightPanel = NewPanelTable(new Padding(5, 10, 10, 10));

            // Both field panels sit in row 0; the bottom row is filled later by warnPanel.
            rootTable.Controls.Add(leftPanel, 0, 0);
            rootTable.Controls.Add(rightPanel, 1, 0);

            // ================= 左侧（标签 + 输入框 同一行视觉对齐）=================
            Int32 leftRow = 0;

            // The call order is the row order; only the name row is styled as required, and
            // SaveInternal enforces that rule.
            AddAlignedTextRow(leftPanel, TT("client_edit_003", "西班牙语名称*:"), ref leftRow, out txtNombreES, isRequired: true);
            AddAlignedTextRow(leftPanel, TT("client_edit_004", "CIF/NIE:"), ref leftRow, out txtCIF);
            AddAlignedTextRow(leftPanel, TT("client_edit_005", "地址:"), ref leftRow, out txtDomicilio);
            AddAlignedTextRow(leftPanel, TT("client_edit_006", "邮编:"), ref leftRow, out txtCodigoPostal);
            AddAlignedTextRow(leftPanel, TT("client_edit_007", "城市:"), ref leftRow, out txtPoblacion);
            AddAlignedTextRow(leftPanel, TT("client_edit_008", "省份:"), ref leftRow, out txtProvincia);

            // The country row is the seventh row of the left panel; its items are added later by
            // InitCountriesFixed.
            AddAlignedComboRow(leftPanel, TT("client_edit_009", "国家:"), ref leftRow, out cbPais);
            AddAlignedTextRow(leftPanel, TT("client_edit_010", "电话:"), ref leftRow, out txtTelefono);
            AddAlignedTextRow(leftPanel, TT("client_edit_011", "邮箱:"), ref leftRow, out txtEmail);
            AddAlignedTextRow(leftPanel, TT("client_edit_012", "折扣(%):"), ref leftRow, out txtDescuento);

            // ================= 右侧（表单也用“同一行对齐”）=================
            Int32 rightRow = 0;

            // The code box is filled only by the country selection methods, never by typing, and
            // IsSpain reads it.
            AddAlignedTextRow(rightPanel, TT("client_edit_013", "国家代码:"), ref rightRow, out txtCountryCode, isRequired: false);
            // Read-only and skipped by Tab, with a grey background marking it as derived.
            txtCountryCode.ReadOnly = true;
            txtCountryCode.TabStop = false;
            txtCountryCode.BackColor = Color.FromArgb(245, 245, 245);

            AddAlignedDateRow(rightPanel, TT("client_edit_014", "生日:"), ref rightRow, out dtpCumpleano);

            // The price-2 flag starts unchecked; InitDefault and LoadData set it again.
            AddAlignedCheckRow(rightPanel, TT("client_edit_015", "价格2:"), ref rightRow, out chkSerSocio, defaultChecked: false, isRequired: false);

            AddAlignedTextRow(rightPanel, TT("client_edit_016", "会员卡号:"), ref rightRow, out txtTarjetaSocioID);
            AddAlignedTextRow(rightPanel, TT("client_edit_016_pwd", "消费密码:"), ref rightRow, out txtClientPassword);
            // Masks the password characters.
            txtClientPassword.UseSystemPasswordChar = true;

            // Both IVA checkboxes share one row; their enabling rules are wired at the end of this
            // method.
            AddAlignedTwoChecksRow(
                rightPanel,
                TT("client_edit_017", "IVA:"),
                ref rightRow,
                out chkFacturaConIVA,
                TT("client_edit_018", "启用IVA"),
                out chkPrecioConIVA,
                TT("client_edit_019", "价格含IVA")
            );

            AddAlignedCheckRow(rightPanel, TT("client_edit_020", "REQ:"), ref rightRow, out chkRecargoEquivalencia, defaultChecked: false, isRequired: false);
            // Styled as required, but the box is not mandatory; SaveInternal only needs it when
            // REQ is checked.
            AddAlignedCheckRow(rightPanel, TT("client_edit_021", "需要发票:"), ref rightRow, out chkVeriFactuVerificado, defaultChecked: false, isRequired: true);
            // Active defaults to checked here and in InitDefault.
            AddAlignedCheckRow(rightPanel, TT("client_edit_022", "启用:"), ref rightRow, out chkIsActive, defaultChecked: true, isRequired: false);

            AddAlignedTextRow(rightPanel, TT("client_edit_023", "备注:"), ref rightRow, out txtObservacion);

            // ================= 底部：提示 + 按钮 =================
            Panel warnPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = _whiteColor,
                Padding = new Padding(10, 8, 10, 10)
            };

            // A fixed red warning line at the top of the bottom row, above the buttons.
            Label lblWarn = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 22,
                Font = _fontMedium,
                ForeColor = _requiredColor,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = Lang.TMulti("client_edit_warn", "注意：开票客户税号和名字一定要对住，切勿使用个人居留号开单位的名称发票！")
            };
            warnPanel.Controls.Add(lblWarn);
            // Docked to the bottom of warnPanel, so the buttons sit below the warning label;
            // column 1 is left empty as a spacer between contract and save.
            TableLayoutPanel btnTable = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,  // ← 关键：去掉 Fill
                Height = 40,
                ColumnCount = 4,       // ← 4 列
                RowCount = 1,
                BackColor = _whiteColor
            };
            btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); // 合同按钮
            btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); // 占位
            btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); // 保存
            btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); // 取消
            warnPanel.Controls.Add(btnTable);

            // Enabled only in edit mode, matching the guard in BtnContract_Click.
            btnContract = new Button
            {
                Text = TT("client_edit_btn_contract", "客户合同"),
                Font = _fontMedium,
                Dock = DockStyle.Fill,
                BackColor = _borderColor,
                ForeColor = _darkColor,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(3),
                Enabled = _clientId.HasValue
            };
            btnContract.FlatAppearance.BorderSize = 0;
            btnContract.Click += BtnContract_Click;
            btnTable.Controls.Add(btnContract, 0, 0);

            btnSave = new Button
            {
                Text = TT("client_edit_btn_save", "保存 (Ctrl+S)"),
                Font = _fontMedium,
                Dock = DockStyle.Fill,
                BackColor = _accentColor,
                ForeColor = _whiteColor,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(3)
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += BtnSave_Click;
            // Both this button and Ctrl+S go through BtnSave_Click.
            btnTable.Controls.Add(btnSave, 2, 0);

            btnCancel = new Button
            {
                Text = TT("client_edit_btn_cancel", "取消 (ESC)"),
                Font = _fontMedium,
                Dock = DockStyle.Fill,
                BackColor = _borderColor,
                ForeColor = _darkColor,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(3)
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            // Cancel closes without saving; SavedClientId stays as it was.
            btnCancel.Click += (s, e) =>
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            btnTable.Controls.Add(btnCancel, 3, 0);
            // The bottom panel spans both columns so the warning and buttons use the full width.
            rootTable.Controls.Add(warnPanel, 0, 1);
            rootTable.SetColumnSpan(warnPanel, 2);
            // 联动规则

            chkFacturaConIVA.CheckedChanged += (s, e) =>
            {
                // Toggling IVA reruns both rules, so REQ is re-enabled only when the invoice box
                // is also checked.
                UpdateTaxOptionEnabling();              // 原逻辑：控制 PrecioConIVA、REQ 是否可用
                UpdateInvoiceVerificationEnabling();    // 新逻辑：REQ 还要看“需要发票”
            };

            // Only the IVA rule runs here, which refreshes PrecioConIVA and REQ from the IVA box.
            chkPrecioConIVA.CheckedChanged += (s, e) => UpdateTaxOptionEnabling();

            chkVeriFactuVerificado.CheckedChanged += (s, e) =>
            {
                // The invoice rule already clears REQ when it disables it; the extra clear below
                // covers the unchecked case directly.
                UpdateInvoiceVerificationEnabling();
                if (!chkVeriFactuVerificado.Checked)
                    chkRecargoEquivalencia.Checked = false;
            };

            // Validates on leaving the tax id box and shows the warning; the boolean result is
            // ignored here, and SaveInternal repeats the check.
            txtCIF.Leave += (s, e) => ValidateTaxIdOnLeave(true);

            // 窗口加载后默认焦点
            this.Load += (s, e) =>
            {
                // ✅ 先根据国家状态刷新一次：非西班牙会直接把税项禁用+清空
                UpdateTaxOptionEnabling();
                // Load fires after the constructor has already run LoadData or InitDefault, so
                // this reapplies the rules to the final values; the country gate runs last so a
                // non-Spanish client always ends with the tax options cleared.
                UpdateInvoiceVerificationEnabling();
                UpdateTaxByCountryEnabling();
                // The name field gets focus first because it is the one mandatory field.
                txtNombreES.Focus();
            };
            
        }
        private void InitDefault()
        {
            // New-client defaults: zero discount, active, IVA invoicing with prices including IVA,
            // no REQ and no invoice requirement.
            txtDescuento.Text = "0.00";
            chkSerSocio.Checked = false;
            chkIsActive.Checked = true;

            // 你的默认逻辑
            chkFacturaConIVA.Checked = true;
            chkPrecioConIVA.Checked = true;
            chkRecargoEquivalencia.Checked = false;
            chkVeriFactuVerificado.Checked = false;

            // The picker gets a value 30 years back so it opens near a plausible birthday, but it
            // stays unchecked, so nothing is saved unless the user ticks it.
            dtpCumpleano.Value = DateTime.Now.AddYears(-30);
            dtpCumpleano.Checked = false;

            // 默认 España
            SelectCountryByCode("ES");

            // Spain was selected just above, so the country gate keeps IVA enabled; the invoice
            // rule then disables REQ because the invoice box is unchecked.
            UpdateTaxOptionEnabling();
            UpdateInvoiceVerificationEnabling();
            UpdateTaxByCountryEnabling();
        }

        private void LoadData()
        {
            try
            {
                // Opens a fresh connection for this single read; a missing row leaves every field
                // at its control default, including an empty country code, which the closing
                // country gate treats as not Spain.
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    const String sql = @"
SELECT 
    ClientID, NombreES, CIF, Domicilio, CodigoPostal, 
    Poblacion, Provincia, Pais, CountryID,
    Cumpleano, Telefono, Email,
    Descuento, SerSocio, TarjetaSocioID, ClientPassword,
    facturaconiva, precioconiva, facturaconReq, Verifatuverificado,
    IsActive, Observacion
FROM Clients
WHERE ClientID = @id;";
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    // The null-forgiving access relies on the constructor calling LoadData only
                    // when _clientId has a value.
                    cmd.Parameters.AddWithValue("@id", _clientId!.Value);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            // A NULL column comes back as DBNull, whose ToString gives an empty
                            // string, so NULL text columns show as empty boxes.
                            txtNombreES.Text = dr["NombreES"]?.ToString();
                            txtCIF.Text = dr["CIF"]?.ToString();
                            txtDomicilio.Text = dr["Domicilio"]?.ToString();
                            txtCodigoPostal.Text = dr["CodigoPostal"]?.ToString();
                            txtPoblacion.Text = dr["Poblacion"]?.ToString();
                            txtProvincia.Text = dr["Provincia"]?.ToString();

                            txtTelefono.Text = dr["Telefono"]?.ToString();
                            txtEmail.Text = dr["Email"]?.ToString();
                            // Formats with "0.##": 12.50 shows as "12.5", 10.00 as "10", and NULL
                            // shows as "0.00".
                            txtDescuento.Text = dr["Descuento"] == DBNull.Value ? "0.00" : Convert.ToDecimal(dr["Descuento"]).ToString("0.##");

                            // ✅ 国家回显：优先 CountryID 自动选中；否则用 Pais 名称兜底
                            String cid = dr["CountryID"] == DBNull.Value ? "" : dr["CountryID"].ToString()!.Trim().ToUpperInvariant();
                            // The country is chosen by CountryID when it is exactly two
                            // characters, otherwise by the saved Pais name, otherwise Spain; a
                            // code or name that is not in the list leaves the code box empty.
                            String pais = dr["Pais"] == DBNull.Value ? "" : dr["Pais"].ToString()!.Trim();

                            // The country is selected before the tax checkboxes are loaded, so the
                            // gate runs here on the old values; the checkboxes then take the
                            // stored values and the calls after this block apply the country rule
                            // to them.
                            if (!String.IsNullOrWhiteSpace(cid) && cid.Length == 2)
                                SelectCountryByCode(cid);
                            else if (!String.IsNullOrWhiteSpace(pais))
                                SelectCountryByName(pais);
                            else
                                SelectCountryByCode("ES");

                            // NULL reads as false for the price-2 flag, unlike IsActive below.
                            chkSerSocio.Checked = dr["SerSocio"] != DBNull.Value && Convert.ToBoolean(dr["SerSocio"]);
                            txtTarjetaSocioID.Text = dr["TarjetaSocioID"]?.ToString();
                            txtClientPassword.Text = dr["ClientPassword"]?.ToString();

                            chkFacturaConIVA.Checked = dr["facturaconiva"] != DBNull.Value && Convert.ToBoolean(dr["facturaconiva"]);
                            chkPrecioConIVA.Checked = dr["precioconiva"] != DBNull.Value && Convert.ToBoolean(dr["precioconiva"]);
                            chkRecargoEquivalencia.Checked = dr["facturaconReq"] != DBNull.Value && Convert.ToBoolean(dr["facturaconReq"]);
                            chkVeriFactuVerificado.Checked = dr["Verifatuverificado"] != DBNull.Value && Convert.ToBoolean(dr["Verifatuverificado"]);
                            // A NULL IsActive counts as active.
                            chkIsActive.Checked = dr["IsActive"] == DBNull.Value || Convert.ToBoolean(dr["IsActive"]);
                            txtObservacion.Text = dr["Observacion"]?.ToString();

                            // The picker value is assigned only for a stored date; its checkbox
                            // then shows whether a birthday exists.
                            if (dr["Cumpleano"] != DBNull.Value)
                                dtpCumpleano.Value = Convert.ToDateTime(dr["Cumpleano"]);
                            dtpCumpleano.Checked = dr["Cumpleano"] != DBNull.Value;
                        }
                    }
                }

                // 读取后先为旧数据做一次“纯净化”：
                // 这样原来带空格、横线、点等符号的税号会自动去掉符号
                txtCIF.Text = NormalizeTaxIdBasic(txtCIF.Text);
                
                // Reapplies all three rules to the loaded values; a non-Spanish client with IVA
                // stored as true shows it unchecked, and the next save writes false.
                UpdateTaxOptionEnabling();
                UpdateInvoiceVerificationEnabling();
                UpdateTaxByCountryEnabling();
            }
            catch (Exception ex)
            {
                // Any failure while reading is reported and the form stays open with whatever
                // fields were filled before the error.
                MessageBox.Show(
                    TT("client_edit_msg_003", "读取客户信息失败：\n") + ex.Message,
                    TT("client_edit_title_err", TT("client_edit_title_err", "错误")),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }
       
        // ===== 键盘事件（ESC取消，Ctrl+S保存）=====
        private void FormClientEdit_KeyDown(Object? sender, KeyEventArgs e)
        {
            // Esc cancels the dialog from any control because KeyPreview is on.
            if (e.KeyCode == Keys.Escape)
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.S && e.Control)
            {
                // Ctrl+S runs the same path as clicking Save, including the success message and
                // closing.
                BtnSave_Click(btnSave, EventArgs.Empty);
                e.Handled = true;
            }
        }

        private void BtnContract_Click(Object? sender, EventArgs e)
        {
            // Mirrors the disabled state of the button for add mode.
            if (!_clientId.HasValue)
            {
                MessageBox.Show(
                    TT("client_edit_contract_msg_save_first", "请先保存客户后再查看合同。"),
                    TT("client_edit_title_tip", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return;
            }

            try
            {
                // Loading and showing share one try, so a database error and a dialog error
                // produce the same message.
                List<ClientContractItem> items = LoadClientContracts(_clientId.Value);
                ShowClientContractsDialog(items);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    TT("client_edit_contract_msg_load_fail", "读取客户合同失败：\n") + ex.Message,
                    TT("client_edit_title_err", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        private List<ClientContractItem> LoadClientContracts(Int32 clientId)
        {
            // Returns every ClientWaiver row of the client, newest signature first, with WaiverID
            // breaking ties; an empty list is a normal result.
            List<ClientContractItem> list = new List<ClientContractItem>();

            using (SqlConnection conn = new SqlConnection(_connStr))
            {
                conn.Open();

                const String sql = @"
SELECT WaiverID, WaiverVersion, WaiverTitle, SignName, SignEmail, SignDNI,
       SignTime, PdfFilePath, EmailSent, EmailSentTime
FROM ClientWaiver
WHERE ClientID = @ClientID
ORDER BY SignTime DESC, WaiverID DESC;";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@ClientID", clientId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // NULL columns map to 0, "", DateTime.MinValue, false or null, so the
                            // grid code can test DateTime.MinValue for "no sign time".
                            ClientContractItem item = new ClientContractItem
                            {
                                WaiverID = dr["WaiverID"] == DBNull.Value ? 0 : Convert.ToInt32(dr["WaiverID"]),
                                WaiverVersion = dr["WaiverVersion"] == DBNull.Value ? "" : dr["WaiverVersion"].ToString()!,
                                WaiverTitle = dr["WaiverTitle"] == DBNull.Value ? "" : dr["WaiverTitle"].ToString()!,
                                SignName = dr["SignName"] == DBNull.Value ? "" : dr["SignName"].ToString()!,
                                SignEmail = dr["SignEmail"] == DBNull.Value ? "" : dr["SignEmail"].ToString()!,
                                SignDNI = dr["SignDNI"] == DBNull.Value ? "" : dr["SignDNI"].ToString()!,
                                SignTime = dr["SignTime"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dr["SignTime"]),
                                PdfFilePath = dr["PdfFilePath"] == DBNull.Value ? "" : dr["PdfFilePath"].ToString()!,
                                EmailSent = dr["EmailSent"] != DBNull.Value && Convert.ToBoolean(dr["EmailSent"]),
                                EmailSentTime = dr["EmailSentTime"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dr["EmailSentTime"])
                            };

                            list.Add(item);
                        }
                    }
                }
            }

            return list;
        }

        private void ShowClientContractsDialog(List<ClientContractItem> items)
        {
            // The dialog is disposed by using when ShowDialog returns; it copies the editor's size
            // and border style.
            using (Form dlg = new Form())
            {
                dlg.Text = TT("client_edit_contract_title", "客户合同");
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.Size = this.Size;
                dlg.FormBorderStyle = this.FormBorderStyle;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.BackColor = _whiteColor;

                try
                {
                    // A failure to copy the icon is ignored so the dialog still opens.
                    dlg.Icon = this.Icon;
                }
                catch
                {
                }

                Panel root = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(12),
                    BackColor = _whiteColor
                };
                dlg.Controls.Add(root);

                Label lblTip = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 28,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = _fontRegular,
                    ForeColor = _darkColor,
                    Text = TT("client_edit_contract_tip", "双击合同记录可直接打开 PDF 文件。")
                };
                // The hint explains the double-click handler attached to the grid below.
                root.Controls.Add(lblTip);

                DataGridView dgv = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    BackgroundColor = _whiteColor,
                    BorderStyle = BorderStyle.FixedSingle,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    ReadOnly = true,
                    MultiSelect = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    RowHeadersVisible = false,
                    AutoGenerateColumns = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };

                // AutoGenerateColumns is off, so only these seven columns appear, each bound by
                // DataPropertyName to a property of the anonymous rows; FillWeight sets their
                // relative widths.
                dgv.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = TT("client_edit_contract_col_id", "合同ID"),
                    DataPropertyName = "WaiverID",
                    FillWeight = 55
                });

                dgv.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = TT("client_edit_contract_col_time", "签署时间"),
                    DataPropertyName = "SignTimeText",
                    FillWeight = 120
                });

                dgv.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = TT("client_edit_contract_col_name", "签署人"),
                    DataPropertyName = "SignName",
                    FillWeight = 120
                });

                dgv.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = TT("client_edit_contract_col_email", "邮箱"),
                    DataPropertyName = "SignEmail",
                    FillWeight = 150
                });

                dgv.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = TT("client_edit_contract_col_version", "版本"),
                    DataPropertyName = "WaiverVersion",
                    FillWeight = 80
                });

                dgv.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = TT("client_edit_contract_col_email_sent", "邮件"),
                    DataPropertyName = "EmailSentText",
                    FillWeight = 65
                });

                dgv.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = TT("client_edit_contract_col_file", "PDF文件"),
                    DataPropertyName = "PdfFilePath",
                    FillWeight = 220
                });

                // 先创建匿名对象列表（表格按属性名绑定）
                var rows = items.Select(x => new
                {
                    WaiverID = x.WaiverID,
                    SignTimeText = x.SignTime == DateTime.MinValue ? "" : x.SignTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    SignName = x.SignName,
                    SignEmail = x.SignEmail,
                    WaiverVersion = x.WaiverVersion,
                    EmailSentText = x.EmailSent ? TT("common_yes", "是") : TT("common_no", "否"),
                    PdfFilePath = x.PdfFilePath,
                    Source = x
                }).ToList();

                // The projection turns MinValue into an empty time string and EmailSent into
                // localized yes or no text, and keeps the source item for the double-click
                // handler.
                dgv.DataSource = rows;

                // Header clicks have row index -1 and are ignored; otherwise the row index is
                // mapped back into the rows list to get the stored PDF path.
                dgv.CellDoubleClick += (s, e) =>
                {
                    if (e.RowIndex < 0 || e.RowIndex >= rows.Count)
                        return;

                    String path = rows[e.RowIndex].Source.PdfFilePath;
                    OpenContractPdf(path);
                };

                root.Controls.Add(dgv);
                // Docking is laid out from the back of the z-order to the front, so bringing the
                // grid to the front makes it fill the space left under the top hint.
                dgv.BringToFront();

                // With no contracts the grid stays empty and a red notice is docked along the
                // bottom.
                if (items.Count == 0)
                {
                    Label lblEmpty = new Label
                    {
                        Dock = DockStyle.Bottom,
                        Height = 30,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Font = _fontRegular,
                        ForeColor = _requiredColor,
                        Text = TT("client_edit_contract_empty", "当前客户还没有签署过合同。")
                    };
                    root.Controls.Add(lblEmpty);
                }

                // Modal with this form as owner, so the editor stays blocked until the list is
                // closed.
                dlg.ShowDialog(this);
            }
        }

        private void OpenContractPdf(String pdfPath)
        {
            // An empty stored path stops here with a warning, before any file lookup.
            String finalPath = (pdfPath ?? "").Trim();

            if (String.IsNullOrWhiteSpace(finalPath))
            {
                MessageBox.Show(
                    TT("client_edit_contract_msg_no_file", "当前合同没有保存 PDF 文件路径。"),
                    TT("client_edit_title_tip", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            // Candidates are tried in order and the first existing file wins; errors from
            // File.Exists on a candidate are swallowed and the next one is tried.
            List<String> candidates = BuildContractPdfCandidatePaths(finalPath);
            String hitPath = "";

            foreach (String p in candidates)
            {
                try
                {
                    if (!String.IsNullOrWhiteSpace(p) && File.Exists(p))
                    {
                        hitPath = p;
                        break;
                    }
                }
                catch
                {
                }
            }

            // When nothing exists, every candidate path is listed in the message so the user can
            // see where the lookup went.
            if (String.IsNullOrWhiteSpace(hitPath))
            {
                MessageBox.Show(
                    TT("client_edit_contract_msg_file_missing", "找不到 PDF 文件：\n") + String.Join("\n", candidates.Distinct().ToArray()),
                    TT("client_edit_title_tip", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            try
            {
                // UseShellExecute lets the shell open the PDF with whatever program is associated
                // with the file type.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = hitPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Errors from starting the viewer are shown, but the contracts dialog stays open.
                MessageBox.Show(
                    TT("client_edit_contract_msg_open_fail", "打开 PDF 失败：\n") + ex.Message,
                    TT("client_edit_title_err", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        private List<String> BuildContractPdfCandidatePaths(String pdfPath)
        {
            // Builds lookup paths in order: the stored path, then a path derived from it. Relative
            // paths are resolved against the application directory; rooted paths are mapped to a
            // Contratos share on the SQL Server host when they contain a Contratos folder.
            List<String> result = new List<String>();
            String original = (pdfPath ?? "").Trim();

            // The stored path is always tried first, whether or not it is rooted.
            AddUniquePath(result, original);

            if (!Path.IsPathRooted(original))
            {
                // Leading slashes are trimmed so Path.Combine does not treat the second part as
                // rooted and drop the base directory. Example: "docs\a.pdf" becomes the
                // application directory plus "docs\a.pdf".
                AddUniquePath(result, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, original.TrimStart('\\', '/')));
                return result;
            }

            // Without a host name from the connection string only the stored path is tried.
            String sqlHost = GetSqlServerHostForShare();
            if (String.IsNullOrWhiteSpace(sqlHost))
                return result;

            // 常见情况1：直接以 D:\Contratos\ 开头
            String localContracts = @"D:\Contratos\";
            // A path under the fixed local contracts folder keeps its relative part. Example with
            // host SRV: the folder prefix plus "C1\a.pdf" becomes "\\SRV\Contratos\C1\a.pdf".
            if (original.StartsWith(localContracts, StringComparison.OrdinalIgnoreCase))
            {
                String rel = original.Substring(localContracts.Length).TrimStart('\\', '/');
                AddUniquePath(result, @"\\" + sqlHost + @"\Contratos\" + rel);
                return result;
            }

            // 兜底：只要路径里包含 \Contratos\，就取它后面的部分拼共享路径
            Int32 idx = original.IndexOf(@"\Contratos\", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                // Fallback for any other rooted path: the part after the first "\Contratos\" is
                // reused, so "E:\Data\Contratos\x.pdf" becomes "\\SRV\Contratos\x.pdf".
                String rel = original.Substring(idx + @"\Contratos\".Length).TrimStart('\\', '/');
                AddUniquePath(result, @"\\" + sqlHost + @"\Contratos\" + rel);
            }

            return result;
        }

        private void AddUniquePath(List<String> list, String path)
        {
            // Blank paths are dropped and duplicates are compared case-insensitively, so the
            // candidate list has no repeats.
            if (String.IsNullOrWhiteSpace(path))
                return;

            foreach (String x in list)
            {
                if (String.Equals(x, path, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            list.Add(path);
        }

        private String GetSqlServerHostForShare()
        {
            try
            {
                // Reads the server name from the connection string and strips a "tcp:" prefix, a
                // ",port" suffix and a "\instance" suffix. Example: "tcp:SRV\SQLEXPRESS,1433"
                // becomes "SRV"; local aliases become this machine's name.
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(_connStr);
                String ds = (sb.DataSource ?? "").Trim();

                if (String.IsNullOrWhiteSpace(ds))
                    return "";

                if (ds.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
                    ds = ds.Substring(4).Trim();

                Int32 comma = ds.IndexOf(',');
                if (comma >= 0)
                    ds = ds.Substring(0, comma).Trim();

                Int32 slash = ds.IndexOf('\\');
                if (slash >= 0)
                    ds = ds.Substring(0, slash).Trim();

                if (String.Equals(ds, ".", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(ds, "(local)", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(ds, "localhost", StringComparison.OrdinalIgnoreCase))
                {
                    // ".", "(local)" and "localhost" mean this machine, so the share path is built
                    // with the real machine name.
                    ds = Environment.MachineName;
                }

                return ds;
            }
            catch
            {
                // A connection string the builder cannot parse yields an empty host, which limits
                // the lookup to the stored path.
                return "";
            }
        }

        // ===== 按钮：保存 =====
        private void BtnSave_Click(Object? sender, EventArgs e)
        {
            // The dialog closes with OK only after a successful save; a failed save has already
            // shown its own message and keeps the form open.
            Boolean ok = SaveInternal();
            if (ok)
            {
                MessageBox.Show(
                    TT("client_edit_msg_004", "客户保存成功！"),
                    TT("client_edit_title_ok", TT("client_edit_title_ok", "成功")),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private Boolean SaveInternal()
        {
            // 必填校验
            String nombreES = (txtNombreES.Text ?? "").Trim();
            // The Spanish name is the only mandatory field; the check runs on the trimmed text.
            if (String.IsNullOrEmpty(nombreES))
            {
                MessageBox.Show(TT("client_edit_msg_005", "客户西班牙语名称不能为空！"), TT("client_edit_title_tip", TT("client_edit_title_tip", "提示")),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombreES.Focus();
                return false;
            }

            // ✅ 保存前再做一次：格式校验 + 长度校验（防止用户直接点保存）
            if (!ValidateTaxIdOnLeave(true))
                return false;
            // 额外规则：启用 REQ 必须先确认开票资料
            if (chkRecargoEquivalencia.Checked && !chkVeriFactuVerificado.Checked)
            {
                // Enforces the REQ rule even if the checkbox states were reached without going
                // through the enabling handlers.
                MessageBox.Show(TT("client_edit_msg_007", "启用REQ必须先确认开票资料！"), TT("client_edit_title_tip", TT("client_edit_title_tip", "提示")),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                chkVeriFactuVerificado.Focus();
                return false;
            }

            // Parsed with the current culture; empty or unparsable text saves as 0 instead of
            // stopping the save.
            Decimal descuento = ParseDecimal(txtDescuento.Text, 0m);

            // Only the date part of the picker value is kept; an unchecked picker saves NULL.
            DateTime? cumple = dtpCumpleano.Checked ? dtpCumpleano.Value.Date : (DateTime?)null;

            // ✅ 国家保存逻辑：保存国家名称（CountryItem.Name，如 España），并把 2 字大写 code 写入 CountryID。
            // 若未选中（例如用户直接输入），允许输入 2 字 code / 国家名称 / 已保存格式 (ES)xxx；仍无法匹配则按 España / ES 保存。
            String paisSave = "España";
            // España and ES are the values saved when no country can be resolved from the combo.
            String countryCode = "ES";

            // 先解析输入（不会弹窗，失焦时已经解析过一次，这里兜底一次，确保保存安全）
            ResolveCountryTextAndApply();

            // The saved country comes from the combo selection, not from txtCountryCode, with a
            // second name lookup below as a fallback.
            if (cbPais.SelectedItem is CountryItem sel)
            {
                paisSave = sel.Name;
                countryCode = sel.Code;
            }
            else
            {
                // 最后兜底：如果输入的是国家名称，再尝试匹配一次
                SelectCountryByName((cbPais.Text ?? "").Trim());
                if (cbPais.SelectedItem is CountryItem sel2)
                {
                    paisSave = sel2.Name;
                    countryCode = sel2.Code;
                }
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();

                    String sql;
                    SqlCommand cmd;

                    // Edit mode updates the existing row and stamps UpdateTime; add mode inserts
                    // with both timestamps and returns the new identity in the same batch.
                    if (_clientId.HasValue)
                    {
                        sql = @"
UPDATE Clients SET
    NombreES              = @NombreES,
    CIF                   = @CIF,
    Domicilio             = @Domicilio,
    CodigoPostal          = @CodigoPostal,
    Poblacion             = @Poblacion,
    Provincia             = @Provincia,
    Pais                  = @Pais,
    CountryID             = @CountryID,
    Cumpleano             = @Cumpleano,
    Telefono              = @Telefono,
    Email                 = @Email,
    Descuento             = @Descuento,
    SerSocio              = @SerSocio,
    TarjetaSocioID        = @TarjetaSocioID,
    ClientPassword        = @ClientPassword,
    facturaconiva         = @facturaconiva,
    precioconiva          = @precioconiva,
    facturaconReq         = @facturaconReq,
    Verifatuverificado    = @Verifatuverificado,
    IsActive              = @IsActive,
    Observacion           = @Observacion,
    UpdateTime            = GETDATE()
WHERE ClientID = @ClientID;";
                        cmd = new SqlCommand(sql, conn);
                        cmd.Parameters.AddWithValue("@ClientID", _clientId.Value);
                    }
                    else
                    {
                        sql = @"
INSERT INTO Clients (
    NombreES, CIF, Domicilio, CodigoPostal,
    Poblacion, Provincia, Pais, CountryID,
    Cumpleano, Telefono, Email,
    Descuento, SerSocio, TarjetaSocioID, ClientPassword,
    facturaconiva, precioconiva, facturaconReq, Verifatuverificado,
    IsActive, Observacion,
    CreateTime, UpdateTime
) VALUES (
    @NombreES, @CIF, @Domicilio, @CodigoPostal,
    @Poblacion, @Provincia, @Pais, @CountryID,
    @Cumpleano, @Telefono, @Email,
    @Descuento, @SerSocio, @TarjetaSocioID, @ClientPassword,
    @facturaconiva, @precioconiva, @facturaconReq, @Verifatuverificado,
    @IsActive, @Observacion,
    GETDATE(), GETDATE()
);
SELECT SCOPE_IDENTITY();";
                        cmd = new SqlCommand(sql, conn);
                    }

                    // 参数
                    cmd.Parameters.AddWithValue("@NombreES", nombreES);
                    // For Spain this is the cleaned value written back by ValidateTaxIdOnLeave;
                    // for other countries it is the typed text, trimmed.
                    cmd.Parameters.AddWithValue("@CIF", (txtCIF.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@Domicilio", (txtDomicilio.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@CodigoPostal", (txtCodigoPostal.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@Poblacion", (txtPoblacion.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@Provincia", (txtProvincia.Text ?? "").Trim());
                    // Pais stores the Spanish name and CountryID the two-letter code of the same
                    // item, the pair LoadData reads back.
                    cmd.Parameters.AddWithValue("@Pais", paisSave);

                    // ✅ 写入 2 位码（ES 等）
                    cmd.Parameters.AddWithValue("@CountryID", countryCode);
                    // AddWithValue needs DBNull rather than null to send a SQL NULL.
                    cmd.Parameters.AddWithValue("@Cumpleano", cumple.HasValue ? (Object)cumple.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Telefono", (txtTelefono.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@Email", (txtEmail.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@Descuento", descuento);
                    cmd.Parameters.AddWithValue("@SerSocio", chkSerSocio.Checked);
                    cmd.Parameters.AddWithValue("@TarjetaSocioID", (txtTarjetaSocioID.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@ClientPassword", (txtClientPassword.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@facturaconiva", chkFacturaConIVA.Checked);
                    cmd.Parameters.AddWithValue("@precioconiva", chkPrecioConIVA.Checked);
                    cmd.Parameters.AddWithValue("@facturaconReq", chkRecargoEquivalencia.Checked);
                    cmd.Parameters.AddWithValue("@Verifatuverificado", chkVeriFactuVerificado.Checked);
                    cmd.Parameters.AddWithValue("@IsActive", chkIsActive.Checked);
                    cmd.Parameters.AddWithValue("@Observacion", (txtObservacion.Text ?? "").Trim());

                    // UPDATE returns nothing, so the known id is reported; INSERT reads the
                    // SCOPE_IDENTITY scalar instead.
                    if (_clientId.HasValue)
                    {
                        cmd.ExecuteNonQuery();
                        SavedClientId = _clientId.Value;
                    }
                    else
                    {
                        // SCOPE_IDENTITY comes back as a numeric value, so Convert.ToInt32 turns
                        // it into the id; a null result leaves SavedClientId null while the save
                        // still counts as successful.
                        Object? scalar = cmd.ExecuteScalar();
                        if (scalar != null && scalar != DBNull.Value)
                        {
                            SavedClientId = Convert.ToInt32(scalar);
                        }
                    }

                }
                return true;
            }
            catch (Exception ex)
            {
                // Any database error is shown and false is returned, so the dialog stays open with
                // the user's input intact.
                MessageBox.Show(
                    TT("client_edit_msg_006", "保存失败：\n") + ex.Message,
                    TT("client_edit_title_err", TT("client_edit_title_err", "错误")),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return false;
            }
        }
        /// <summary>
        /// Returns defaultValue for empty or unparsable text; parsing uses the current culture's
        /// number format.
        /// </summary>
        private Decimal ParseDecimal(String text, Decimal defaultValue)
        {
            if (String.IsNullOrWhiteSpace(text)) return defaultValue;
            if (Decimal.TryParse(text.Trim(), out Decimal v))
                return v;
            return defaultValue;
        }
        /// <summary>
        /// One country choice; Display yields text such as "(ES) España", and ToString returns it
        /// so the combo shows that form, which ResolveCountryTextAndApply can parse back.
        /// </summary>
        private sealed class CountryItem
        {
            public String Code { get; set; } = "";
            public String Name { get; set; } = "";
            public String Display => "(" + Code + ") " + Name;
            public override String ToString() => Display;
        }

        /// <summary>
        /// One ClientWaiver row as read by LoadClientContracts; NULL columns have already been
        /// replaced with defaults, and SignTime is DateTime.MinValue when no time was stored.
        /// </summary>
        private sealed class ClientContractItem
        {
            public Int32 WaiverID { get; set; }
            public String WaiverVersion { get; set; } = "";
            public String WaiverTitle { get; set; } = "";
            public String SignName { get; set; } = "";
            public String SignEmail { get; set; } = "";
            public String SignDNI { get; set; } = "";
            public DateTime SignTime { get; set; }
            public String PdfFilePath { get; set; } = "";
            public Boolean EmailSent { get; set; }
            public DateTime? EmailSentTime { get; set; }
        }

    }
}

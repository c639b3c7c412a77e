/*
 * Holds one snapshot of the cloud license and tax-service state for local use. It covers the API
 * result, company identity, active-service dates and fee, per-service enable flags with
 * credentials, and Z-number sequence values. The class is a plain property bag, and IsNotFound is
 * its only computed member.
 */
using System;

namespace DraveLio
{
    /// <summary>
    /// Cloud 授權/狀態（PC 端本地快取）
    /// </summary>
    internal class TaxCloudInfo
    {
        // API 狀態
        public bool ApiOk { get; set; }
        /// <summary>
        /// IsNotFound is true only when ApiOk is false and this message trims to not_found in any
        /// letter case, such as " NOT_FOUND ". When ApiOk is true, IsNotFound is always false.
        /// </summary>
        public string ApiMessage { get; set; } // 例如 OK / not_found

        // 未登记：按 ApiMessage 判断
        public bool IsNotFound => !ApiOk && string.Equals((ApiMessage ?? "").Trim(), "not_found", StringComparison.OrdinalIgnoreCase);

        // 公司資料
        public string ShopUuid { get; set; }
        public string CompanyName { get; set; }
        public string Nif { get; set; }

        // Active Service
        public string ActiveService { get; set; }
        public string ActiveUser { get; set; }
        public string ActiveKey { get; set; }
        public DateTime? ActiveOpenDate { get; set; }
        public DateTime? ActiveExpiration { get; set; }
        public decimal AnnualFee { get; set; }
        /// <summary>
        /// DaysLeft and IsExpired are set independently, and nothing here keeps them consistent
        /// with ActiveExpiration or ServerTime.
        /// </summary>
        public int DaysLeft { get; set; }
        public bool IsExpired { get; set; }
        public DateTime? ServerTime { get; set; }

        // VeriFactu
        public bool VerifactuEnabled { get; set; }
        public string VerifactuUser { get; set; }
        public string VerifactuKey { get; set; }

        // TicketBAI
        public bool TicketBaiEnabled { get; set; }
        public string TicketBaiUser { get; set; }
        public string TicketBaiKey { get; set; }

        // No VeriFactu
        public bool NoVerifactuEnabled { get; set; }
        public string NoVerifactuUser { get; set; }
        public string NoVerifactuKey { get; set; }

        // ✅ VeriFactu Directo
        public bool VerifactuDirectoEnabled { get; set; }
        public string VerifactuDirectoUser { get; set; }

        // ================================================================
        // Z 號序列
        // ================================================================
        public int FiscalStoreNo { get; set; }  // 本机店号
        /// <summary>
        /// These are plain counters copied from the cloud. The class does not compare them with
        /// FiscalStoreNo or with each other.
        /// </summary>
        public int CloudVfMaxFs { get; set; }   // Cloud 該 store 的 max_fs（Z 號最大值）
        public int CloudVfMaxFc { get; set; }   // Cloud 該 store 的 max_fc
    }
}

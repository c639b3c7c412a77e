/*
 * Writes one audit row per sensitive sales operation into dbo.SensitiveOperationLog through the
 * single public Log call. Log fills in a blank machine name and device id, opens its own
 * connection, checks that the table exists, and then inserts one parameterized row stamped by the
 * database server. Any exception raised inside Log is caught and dropped, so callers get no error
 * and no return value either way.
 */
using System;
using System.Data.SqlClient;

namespace DraveLio
{
    /// <summary>
    /// 销售敏感操作日志：仅作审计/追溯，不阻塞正常销售流程，
    /// 写入失败必须静默捕获，绝不影响结账、挂单、退货。
    /// </summary>
    public static class SensitiveOperationLogger
    {
        /// <summary>
        /// Turns null into DBNull.Value, because ADO.NET sends SQL NULL only for DBNull. An empty
        /// int? or decimal? boxes to null, so an omitted userId or qty is stored as NULL. Any other
        /// value passes through unchanged.
        /// </summary>
        private static object DbValue(object value)
        {
            return value == null ? (object)DBNull.Value : value;
        }

        /// <summary>
        /// Returns the trimmed device id, for example " abc " becomes "abc". It returns "" when the
        /// lookup is blank or throws, so a failed license lookup cannot stop the insert.
        /// </summary>
        private static string SafeDeviceID()
        {
            try
            {
                string id = LicenseState.GetDeviceUuid();
                return string.IsNullOrWhiteSpace(id) ? "" : id.Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Only connStr and operationType are required. Every other argument is optional and is
        /// stored as NULL when left out, so callers fill in just the fields that fit the operation.
        /// </summary>
        public static void Log(
            string connStr,
            string operationType,
            string operationTitle,

            int? userId = null,
            string userName = null,
            string pcName = null,
            string deviceId = null,

            int? clientId = null,
            string clientName = null,

            int? salesId = null,
            string salesNo = null,

            int? holdId = null,
            string holdNo = null,

            int? productId = null,
            string barcode = null,
            string userCode = null,
            string productName = null,
            decimal? qty = null,

            string oldValue = null,
            string newValue = null,

            decimal? amountBefore = null,
            decimal? amountAfter = null,
            decimal? differenceAmount = null,
            decimal? cartTotal = null,

            string remark = null,
            string detailJson = null
        )
        {
            try
            {
                // With a blank connection string or operation type, nothing is written and no
                // connection is opened.
                if (string.IsNullOrWhiteSpace(connStr)) return;
                if (string.IsNullOrWhiteSpace(operationType)) return;

                // Values passed by the caller take priority, and only blank ones are replaced.
                // deviceId can still end up as "" from SafeDeviceID; it is then stored as an empty
                // string, not NULL.
                if (string.IsNullOrWhiteSpace(pcName))
                    pcName = Environment.MachineName;
                if (string.IsNullOrWhiteSpace(deviceId))
                    deviceId = SafeDeviceID();

                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();

                    // 表不存在时静默返回，避免影响正常流程
                    using (var chk = new SqlCommand(
                        "SELECT OBJECT_ID('dbo.SensitiveOperationLog','U')", conn))
                    {
                        // OBJECT_ID gives NULL for a missing user table, which ExecuteScalar
                        // returns as DBNull.Value. Both null and DBNull count as absent. Returning
                        // here still disposes the command and the connection through the using
                        // blocks.
                        object o = chk.ExecuteScalar();
                        if (o == null || o == DBNull.Value) return;
                    }

                    // The column list and the VALUES list must stay in the same order. CreateTime
                    // comes from the server's GETDATE(), not from the client clock.
                    string sql = @"
INSERT INTO dbo.SensitiveOperationLog
(
    OperationType, OperationTitle,
    UserID, UserName, PcName, DeviceID,
    ClientID, ClientName,
    SalesID, SalesNo, HoldID, HoldNo,
    ProductID, Barcode, UserCode, ProductName, Qty,
    OldValue, NewValue,
    AmountBefore, AmountAfter, DifferenceAmount, CartTotal,
    Remark, DetailJson, CreateTime
)
VALUES
(
    @OperationType, @OperationTitle,
    @UserID, @UserName, @PcName, @DeviceID,
    @ClientID, @ClientName,
    @SalesID, @SalesNo, @HoldID, @HoldNo,
    @ProductID, @Barcode, @UserCode, @ProductName, @Qty,
    @OldValue, @NewValue,
    @AmountBefore, @AmountAfter, @DifferenceAmount, @CartTotal,
    @Remark, @DetailJson, GETDATE()
);";

                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // operationType is known to be non-blank at this point and is the only
                        // value that gets trimmed. All other strings are stored exactly as passed.
                        cmd.Parameters.AddWithValue("@OperationType", operationType.Trim());
                        cmd.Parameters.AddWithValue("@OperationTitle", DbValue(operationTitle));
                        // AddWithValue infers each parameter's SQL type from the runtime value. A
                        // DBNull value therefore gets no type taken from the C# argument.
                        cmd.Parameters.AddWithValue("@UserID", DbValue(userId));
                        cmd.Parameters.AddWithValue("@UserName", DbValue(userName));
                        cmd.Parameters.AddWithValue("@PcName", DbValue(pcName));
                        cmd.Parameters.AddWithValue("@DeviceID", DbValue(deviceId));
                        cmd.Parameters.AddWithValue("@ClientID", DbValue(clientId));
                        cmd.Parameters.AddWithValue("@ClientName", DbValue(clientName));
                        cmd.Parameters.AddWithValue("@SalesID", DbValue(salesId));
                        cmd.Parameters.AddWithValue("@SalesNo", DbValue(salesNo));
                        cmd.Parameters.AddWithValue("@HoldID", DbValue(holdId));
                        cmd.Parameters.AddWithValue("@HoldNo", DbValue(holdNo));
                        cmd.Parameters.AddWithValue("@ProductID", DbValue(productId));
                        cmd.Parameters.AddWithValue("@Barcode", DbValue(barcode));
                        cmd.Parameters.AddWithValue("@UserCode", DbValue(userCode));
                        cmd.Parameters.AddWithValue("@ProductName", DbValue(productName));
                        cmd.Parameters.AddWithValue("@Qty", DbValue(qty));
                        cmd.Parameters.AddWithValue("@OldValue", DbValue(oldValue));
                        cmd.Parameters.AddWithValue("@NewValue", DbValue(newValue));
                        cmd.Parameters.AddWithValue("@AmountBefore", DbValue(amountBefore));
                        cmd.Parameters.AddWithValue("@AmountAfter", DbValue(amountAfter));
                        cmd.Parameters.AddWithValue("@DifferenceAmount", DbValue(differenceAmount));
                        cmd.Parameters.AddWithValue("@CartTotal", DbValue(cartTotal));
                        cmd.Parameters.AddWithValue("@Remark", DbValue(remark));
                        cmd.Parameters.AddWithValue("@DetailJson", DbValue(detailJson));

                        // Inserts exactly one row per successful call. A SQL failure here falls
                        // into the outer catch.
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
                // 静默忽略，绝不影响销售流程
            }
        }
    }
}

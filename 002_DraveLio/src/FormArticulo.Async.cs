/*
 * Routes FormArticulo's internal load and delete calls to the worker methods. The load arguments
 * are passed in a different order, and each batch delete gets a fresh cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormArticulo : Form
    {
        private Task LoadDataInternalAsync(string keyword, int? limit, int? categoryId, int? supplierId, decimal? tax)
        {
            return LoadProductsAsync(keyword, categoryId, supplierId, tax, limit);
        }

        // 删除前先取消正在进行的加载
        private Task<DeleteBatchResult> DeleteProductsBatchAsync(int[] productIds)
        {
            // Cancelling first stops a load that is still running; the empty catch ignores a token
            // source that is already disposed.
            try { _loadCts?.Cancel(); } catch { }
            _loadCts = new CancellationTokenSource();
            return DeleteBatchAsync(_loadCts.Token, productIds);
        }
    }
}

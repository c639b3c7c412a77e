// 仅被 using 引用、无成员被使用的命名空间
namespace DA { }
namespace DraveLio.Presentation { }
namespace DraveLio.Utils { }
namespace DraveLio.Infrastructure { }
namespace DraveLio.UI { }
namespace DraveLio.Helpers
{
    /// <summary>
    /// Has no members and, being static, cannot be instantiated.
    /// </summary>
    internal static class AppDialog { }
}
